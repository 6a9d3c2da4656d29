/*
 * Loads an MSI's properties into the MSI tab and keeps the derived package name and
 * install/uninstall commands in step with its fields; it also routes file drops and resets every
 * tab between runs. A source path is resolved to an .msi file, then read on a background STA
 * thread through the Windows Installer COM object. The result is applied on the UI thread only if
 * no newer load or clear has started since. The _suppressNameRebuild flag stops the per-field
 * TextChanged handlers from rebuilding the name and commands while several fields are written in a
 * row; one explicit rebuild follows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace SwiftPack.Views
{
    public partial class AutoPackagePage : Page
    {
        public void ResetAllTabs()
        {
            // Runs the whole reset through the dispatcher so it can be called from any thread and
            // touches the controls only on the UI thread.
            Dispatcher.Invoke(() =>
            {
                // PSADT tab
                if (HdrTxtSource != null)
                {
                    // The handler is detached while the box is cleared so that emptying it does
                    // not fire a source load; it is attached again right after.
                    HdrTxtSource.TextChanged -= HdrTxtSource_TextChanged;
                    HdrTxtSource.Clear();
                    HdrTxtSource.TextChanged += HdrTxtSource_TextChanged;
                }

                // EXE tab
                ExeTxtSource?.Clear();
                ExeTxtUninstallSource?.Clear();
                ExeTxtInstallArgs?.Clear();
                ExeTxtUninstallArgs?.Clear();
                ExeClearFields();
                ClearExeDetectionFields();

                // MSI tab
                TxtSource?.Clear();
                if (TxtMsiArgumentList != null) TxtMsiArgumentList.Clear();
                if (TxtAdditionalArgs != null) TxtAdditionalArgs.Clear();
                ClearMsiFields();
                ClearMsiDetectionFields();

                // Config is reloaded after the per-tab clears. The publisher and package-name
                // clears below run after it, so those four boxes end up empty whatever the earlier
                // steps wrote into them.
                LoadConfig();
                ApplyConfigDefaults();

                if (ExeTxtPublisher != null) ExeTxtPublisher.Clear();
                if (ExeTxtPackageName != null) ExeTxtPackageName.Clear();
                if (TxtPublisher != null) TxtPublisher.Clear();
                if (TxtPackageName != null) TxtPackageName.Clear();
                // Null out the transient run-context references so no stale
                // wizard callbacks or task-pane references survive a new run.
                try { _createCts?.Cancel(); } catch { }
                _createCts = null;
                _createPause.Reset();
                _onAfterCreateComplete = null;
                _pendingAfterExecuteChain = null;
                _pendingAfterPublishUninstallExecute = null;
                _triggerIntunewinTab = false;
                _triggerPublishTab = false;
                // Each page reset is wrapped on its own, so a failure in one page does not stop
                // the remaining fields from being reset.
                try { _autoExecPage?.CancelAndClear(); } catch { }
                try { _autoIntunewinPage?.CancelAndClear(); } catch { }

                LastCreatedPackageFolder = "";
                _publishCapAppName    = "";
                _publishCapPublisher  = "";
                _publishCapVersion    = "";
                _publishCapDesc       = "";
                _autoTriggerSave      = false;
                _autoTriggerPublish   = false;
                // Clear next-page fields so Step 5 and Step 6 start clean.
                _lastCreatedIntunewinPath       = "";
                try { _autoPublishPage?.ClearAll(); } catch { }
                // Clear per-run uninstall override fields.
                _staticDeferredUninstallSourceCmd   = "";
                _staticDeferredUninstallSourceLazy  = false;
                _staticDeferredUninstallSourceLazyArgs = "";
                _publishActionHasDeferredUninstall     = false;
                _intunewinIsTerminus    = false;
                _publishToIntuneIsTerminus  = false;
            });
        }

        private void TxtSource_DragOver(object? sender, DragEventArgs e)
        {
            // Offers Copy only for file drops, so the cursor shows no-drop for plain text or other
            // data.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        // ── Page-wide drag over: show Copy cursor for file drops ──────────────
        private void Page_DragOver(object? sender, DragEventArgs e)
        {
            bool hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = hasFile ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        // ── Page-wide drop: route by which TextBox is under the cursor ────────
        private void Page_Drop(object? sender, DragEventArgs e)
        {
            // Every exit marks the event handled, including drops that are not files or carry an
            // empty file list.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Handled = true; return; }
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) { e.Handled = true; return; }
            // Only the first dropped path is used; any further files in a multi-file drop are
            // ignored.
            var path = files[0];
            e.Handled = true;

            // Walk the visual tree from the actual drop target to find which
            // TextBox this drop is for.
            string? targetName = FindDropTargetTextBox(e.OriginalSource as DependencyObject);

            switch (targetName)
            {
                case "HdrTxtSource":
                    LoadSourceFromHeader(path);
                    break;

                case "TxtSource":
                    LoadSourceFromHeader(path);
                    break;

                case "ExeTxtUninstallSource":
                    ExeTxtUninstallSource!.Text = path;
                    _exeUninstallPath   = path;
                    ExeRebuildCommands();
                    break;

                // A folder is used as is and a dropped file is replaced by its parent folder. A
                // path that is neither leaves the text unchanged, but visibility is still
                // refreshed.
                case "TxtTemplateFolder":
                    if (Directory.Exists(path))
                    {
                        TxtTemplateFolder.Text = path;
                    }
                    else if (File.Exists(path))
                    {
                        TxtTemplateFolder.Text = Path.GetDirectoryName(path) ?? path;
                    }
                    UpdatePanelVisibility();
                    break;

                case "ExeTxtTemplateFolder":
                    if (ExeTxtTemplateFolder != null)
                    {
                        if (Directory.Exists(path)) ExeTxtTemplateFolder.Text = path;
                        else if (File.Exists(path)) ExeTxtTemplateFolder.Text = Path.GetDirectoryName(path) ?? path;
                    }
                    break;

                case "ExeTxtSource":
                    LoadSourceFromHeader(path);
                    break;

                default:
                    // Nothing specific found - load the dropped path as the source.
                    LoadSourceFromHeader(path);
                    break;
            }
        }

        /// <summary>Walk up the visual tree from an element to find the nearest named TextBox.</summary>
        private static string? FindDropTargetTextBox(DependencyObject? element)
        {
            // Starts at the element itself, so a drop straight onto a qualifying TextBox returns
            // that box's own name.
            var current = element;
            while (current != null)
            {
                // Only a TextBox that has AllowDrop set and a non-empty Name counts; an unnamed or
                // drop-disabled box is passed over and the walk keeps going up.
                if (current is TextBox tb && tb.AllowDrop && !string.IsNullOrEmpty(tb.Name))
                    return tb.Name;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>Generic visual-tree walker — finds the nearest ancestor of type T.</summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Starts from the parent, so the child itself is never returned even if it is of type
            // T; null means no ancestor matched.
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T typed) return typed;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        // ── Template TextBox individual Drop handlers (MSI + EXE) ────────────
        // These fire when the cursor is directly over the TextBox.  The Page_Drop
        // handler also covers the case where it's over a Label or other child element.

        private void TemplateTxt_DragOver(object? sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void MsiTemplateTxt_Drop(object sender, DragEventArgs e)
        {
            // Returns without marking the event handled when the data is not a file drop, so the
            // Drop event keeps bubbling to outer handlers.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0)
            {
                var path = files[0];
                if (Directory.Exists(path))
                    TxtTemplateFolder.Text = path;
                else if (File.Exists(path))
                    TxtTemplateFolder.Text = Path.GetDirectoryName(path) ?? path;
                UpdatePanelVisibility();
            }
            // Marking a file drop handled stops the bubbling Drop from reaching ordinary
            // page-level handlers, so Page_Drop does not process the same drop again.
            e.Handled = true;
        }

        private void ExeTemplateTxt_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // The EXE template box is checked for null here, while the MSI handler above writes
            // TxtTemplateFolder directly.
            if (files != null && files.Length > 0 && ExeTxtTemplateFolder != null)
            {
                var path = files[0];
                if (Directory.Exists(path))
                    ExeTxtTemplateFolder.Text = path;
                else if (File.Exists(path))
                    ExeTxtTemplateFolder.Text = Path.GetDirectoryName(path) ?? path;
            }
            e.Handled = true;
        }

        private void TxtSource_Drop(object? sender, DragEventArgs e)
        {
            // Fallback drop handler — fires if the drop lands directly on
            // TxtSource rather than over the page.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0)
                LoadNewMsiSource(files[0]);
            e.Handled = true;
        }

        // ── TxtSource TextChanged: fires when text is set programmatically or typed ─
        private void TxtSource_TextChanged(object? sender, TextChangedEventArgs e)
        {
            // Any earlier source error is hidden on every edit, before the new text is checked.
            TxtSourceError.Visibility = Visibility.Collapsed;

            var src = TxtSource.Text.Trim();

            if (string.IsNullOrWhiteSpace(src))
            {
                ClearMsiFields();
                ClearMsiDetectionFields();
                return;
            }

            // Empty when the text names neither an existing .msi file nor a folder that contains
            // one; nothing is loaded in that case.
            var msi = ResolveMsiFromSource(src);
            // Re-setting the text to the MSI already loaded (compared case-insensitively) is a
            // no-op, so a repeat assignment does not restart the read.
            if (string.IsNullOrEmpty(msi) ||
                string.Equals(msi, _msiPath, StringComparison.OrdinalIgnoreCase))
                return;

            // Clear stale data before the async DB read completes
            ClearMsiFields();
            ClearMsiDetectionFields();
            // Must come after ClearMsiFields, which resets _msiPath to empty and bumps the load
            // generation.
            _msiPath = msi;
            LoadMsiPropertiesAsync(msi);
        }

        // ── TxtTemplateFolder TextChanged: drive visibility and command rebuild ──
        private void TxtTemplateFolder_TextChanged(object? sender, TextChangedEventArgs e)
        {
            // Visibility is refreshed before the commands are rebuilt, because RebuildCommands
            // picks its branch on whether the template folder text is blank.
            UpdatePanelVisibility();
            RebuildCommands();
        }

        /// <summary>
        /// Keeps the install/uninstall command rows of the MSI tab visible.
        /// </summary>
        private void UpdateCommandRowVisibility(bool show)
        {
            var vis = Visibility.Visible;
            if (LblInstallCmd != null) LblInstallCmd.Visibility = vis;
            if (FindName("GridInstallCmd") is FrameworkElement g1) g1.Visibility = vis;
            if (LblUninstallCmd != null) LblUninstallCmd.Visibility = vis;
            if (FindName("GridUninstallCmd") is FrameworkElement g2) g2.Visibility = vis;
        }


        /// <summary>EXE-tab equivalent of <see cref="UpdateCommandRowVisibility"/>.</summary>
        private void UpdateExeCommandRowVisibility(bool show)
        {
            var vis = Visibility.Visible;
            if (FindName("ExeLblInstallCmd")    is FrameworkElement lbl1) lbl1.Visibility = vis;
            if (FindName("ExeGridInstallCmd")   is FrameworkElement g1)   g1.Visibility   = vis;
            if (FindName("ExeLblUninstallCmd")  is FrameworkElement lbl2) lbl2.Visibility = vis;
            if (FindName("ExeGridUninstallCmd") is FrameworkElement g2)   g2.Visibility   = vis;
        }

        /// <summary>
        /// Increments the revision field by 1 each iteration until the package
        /// name no longer exists as a sub-folder of <paramref name="rootBase"/>.
        /// The package name is read from the TxtPackageName/ExeTxtPackageName
        /// control after each rebuild.
        ///
        /// Returns the new package name (with incremented revision).
        /// </summary>
        private string AutoIncrementRevisionUntilFree(string rootBase, bool isExeTab)
        {
            // Picks the EXE or MSI controls, so one loop serves both tabs.
            var revBox    = isExeTab ? ExeTxtAppRevision   : TxtAppRevision;
            var nameBox   = isExeTab ? ExeTxtPackageName   : TxtPackageName;

            // A blank or missing revision starts at "01"; text that is not a number starts n at 1,
            // so the first bump always gives "02".
            var currentRev = revBox?.Text.Trim() ?? "01";
            if (string.IsNullOrWhiteSpace(currentRev)) currentRev = "01";

            if (!int.TryParse(currentRev, out var n)) n = 1;

            string currentName = nameBox?.Text.Trim() ?? "";
            // Each pass checks rootBase\name. If that folder exists, the revision is raised and
            // the name rebuilt from the fields, then checked again. Example: "Vendor_App_1.0_01"
            // exists, so n becomes 2, the box shows "02" and the name becomes "Vendor_App_1.0_02".
            // The loop stops at 100000 passes and returns the last name checked.
            for (int i = 0; i < 100000; i++)
            {
                var candidatePath = Path.Combine(rootBase, currentName);
                if (!Directory.Exists(candidatePath)) break;   // free name found
                n++;
                // Pads to at least two digits: 2 gives "02", 9 gives "09", while 123 stays "123".
                var newRev = n.ToString("D2");   // zero-padded
                if (revBox != null) revBox.Text = newRev;
                if (isExeTab) ExeRebuildPackageName();
                else          RebuildPackageName();
                currentName = nameBox?.Text.Trim() ?? "";
            }
            return currentName;
        }

        // ─────────────────────────────────────────────────────────────────────
        // MSI loading
        // ─────────────────────────────────────────────────────────────────────

        private static string ResolveMsiFromSource(string src)
        {
            // A file is accepted only if it exists and ends in .msi, compared case-insensitively;
            // any other existing file falls through and yields an empty result.
            if (File.Exists(src) &&
                src.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                return src;

            if (Directory.Exists(src))
            {
                // Searches all subfolders lazily, stops at the first match and skips folders that
                // cannot be read. Enumeration does not guarantee an order, so with several MSIs
                // the choice is not fixed.
                try
                {
                    var found = Directory.EnumerateFiles(src, "*.msi",
                        new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                        .FirstOrDefault();
                    if (found != null) return found;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return "";
        }

        private void LoadMsiPropertiesAsync(string msiPath)
        {
            // Each load takes a new generation number. The callback below compares it with the
            // current value, so only the newest load or clear takes effect.
            var myGen = ++_msiLoadGen;
            // Run entirely on a background thread — DB read + registry lookup
            // both off the UI thread so the tab switches are never blocked.
            var thread = new System.Threading.Thread(() =>
            {
                // The COM Installer object is created on this thread, which is set to STA below
                // before it starts.
                var props = ReadMsiProperties(msiPath);

                props.TryGetValue("ProductCode",  out var pc);
                props.TryGetValue("ProductName",  out var name);
                // Looks up the installed entry by ProductCode first; if none is found, it retries
                // by ProductName when that name is not blank.
                var reg = LookupInstalledByProductCode(pc ?? "");
                if (reg == null && !string.IsNullOrWhiteSpace(name))
                    reg = LookupInstalledByExe("", name);
                // Results go back through BeginInvoke, because the fields can only be set on the
                // UI thread.
                Dispatcher.BeginInvoke(() =>
                {
                    if (myGen != _msiLoadGen) return;   // stale — a newer load has started
                    ApplyMsiProps(props, reg);
                });
            });
            // Background thread, so a pending read does not keep the process alive on exit.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reads all rows of the MSI Property table via late binding on the
        /// WindowsInstaller.Installer ProgID. On any failure the partially
        /// filled result is returned.
        /// </summary>
        private static Dictionary<string, string> ReadMsiProperties(string msiPath)
        {
            // Property names are matched case-insensitively, so callers can look up "productcode"
            // and "ProductCode" alike.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            object? installerObj = null;
            object? dbObj        = null;
            object? viewObj      = null;
            try
            {
                var installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer")!;
                installerObj = Activator.CreateInstance(installerType)!;

                // OpenDatabase: 0 = read-only
                dbObj = installerType.InvokeMember("OpenDatabase",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, installerObj, new object[] { msiPath, 0 })!;

                viewObj = dbObj.GetType().InvokeMember("OpenView",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, dbObj, new object[] { "SELECT Property,Value FROM Property" })!;

                var viewType = viewObj.GetType();
                viewType.InvokeMember("Execute",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, viewObj, null);

                while (true)
                {
                    var recObj = viewType.InvokeMember("Fetch",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null, viewObj, null);
                    if (recObj == null) break;
                    var rt   = recObj.GetType();
                    // StringData indexes are 1-based and follow the SELECT column order: 1 is
                    // Property and 2 is Value. A null value becomes an empty string.
                    var key  = rt.InvokeMember("StringData",
                        System.Reflection.BindingFlags.GetProperty, null, recObj, new object[] { 1 }) as string ?? "";
                    var val  = rt.InvokeMember("StringData",
                        System.Reflection.BindingFlags.GetProperty, null, recObj, new object[] { 2 }) as string ?? "";
                    // The indexer overwrites, so if a name repeats, the last row fetched wins.
                    result[key] = val;
                    // Each record is released as soon as it has been read, so records do not pile
                    // up over a long Property table.
                    Marshal.ReleaseComObject(recObj);
                }
            }
            catch { /* result stays partial — caller handles missing keys */ }
            finally
            {
                // Released in reverse order of creation: view, then database, then installer. Each
                // release has its own guard so one failure does not skip the rest.
                if (viewObj      != null) { try { Marshal.ReleaseComObject(viewObj); }      catch { } }
                if (dbObj        != null) { try { Marshal.ReleaseComObject(dbObj); }        catch { } }
                if (installerObj != null) { try { Marshal.ReleaseComObject(installerObj); } catch { } }
            }
            return result;
        }

        private static Dictionary<string, string> ReadMsiPropertiesSTA(string msiPath)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var thread = new System.Threading.Thread(() =>
            {
                // The result is replaced wholesale by the worker's dictionary, which Join below
                // makes visible before it is returned.
                result = ReadMsiProperties(msiPath);
            });
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            // Blocks the caller until the read finishes. On failure the returned dictionary can be
            // partial or empty, as it can with the direct call.
            thread.Join();
            return result;
        }

        private void ApplyMsiProps(Dictionary<string, string> props, ExeInstalledInfo? reg = null)
        {
            // Stops AppField_TextChanged and the other guarded handlers from rebuilding on each of
            // the writes below; one rebuild runs at the end.
            _suppressNameRebuild = true;

            props.TryGetValue("Manufacturer", out var pub);
            // Only non-blank MSI values overwrite a field, so a missing property leaves the
            // current text as it is.
            if (!string.IsNullOrWhiteSpace(pub)) TxtPublisher.Text = pub.Trim();

            props.TryGetValue("ProductName", out var nm);
            if (!string.IsNullOrWhiteSpace(nm)) TxtAppName.Text = nm.Trim();

            props.TryGetValue("ProductVersion", out var ver);
            if (!string.IsNullOrWhiteSpace(ver)) TxtAppVersion.Text = ver.Trim();

            props.TryGetValue("ProductCode", out var pc);
            if (!string.IsNullOrWhiteSpace(pc)) TxtProductCode.Text = pc.Trim();

            // Default revision to 01 for new MSI so package name is complete without user editing
            if (TxtAppRevision != null && string.IsNullOrWhiteSpace(TxtAppRevision.Text))
                TxtAppRevision.Text = "01";

            // Resolve the install location from the MSI properties
            string curUninstallPath = "";
            // ARPINSTALLLOCATION takes precedence over INSTALLDIR; a trailing separator is
            // trimmed, so "C:\Apps\Tool\" becomes "C:\Apps\Tool".
            if (props.TryGetValue("ARPINSTALLLOCATION", out var arp) && !string.IsNullOrWhiteSpace(arp))
                curUninstallPath = arp.TrimEnd(Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(curUninstallPath) &&
                props.TryGetValue("INSTALLDIR", out var im) && !string.IsNullOrWhiteSpace(im))
                curUninstallPath = im.TrimEnd(Path.DirectorySeparatorChar);

            // If neither property gives a location, probe the standard
            // Program Files paths using the publisher and app name.
            if (string.IsNullOrWhiteSpace(curUninstallPath) && !string.IsNullOrWhiteSpace(TxtAppName.Text))
            {
                var pf  = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                var appName = TxtAppName.Text.Trim();
                var vendor  = TxtPublisher.Text.Trim();
                // 64-bit Program Files is probed before the x86 one, and within each the
                // candidates go from most to least specific. The first existing folder wins and
                // ends both loops.
                foreach (var root in new[] { pf, pf86 })
                {
                    foreach (var candidate in new[]
                                 {
                                     Path.Combine(root, vendor, appName),   // Vendor\AppName
                                     Path.Combine(root, appName),           // AppName
                                     Path.Combine(root, vendor),            // Vendor only
                                 })
                    {
                        if (Directory.Exists(candidate))
                        {
                            curUninstallPath = candidate;
                            break;
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(curUninstallPath)) break;
                }
            }

            var exeVersion = "";
            if (props.TryGetValue("ProductVersion", out var pv) && !string.IsNullOrWhiteSpace(pv))
                exeVersion = pv.Trim();

            // Prefer real installed registry data over MSI-declared data (it reflects
            // what is actually installed on THIS machine, not what the installer expects).
            if (reg != null)
            {
                if (!string.IsNullOrWhiteSpace(reg.DisplayName))    TxtAppName.Text = reg.DisplayName;
                if (!string.IsNullOrWhiteSpace(reg.Publisher))      TxtPublisher.Text = reg.Publisher;
                if (!string.IsNullOrWhiteSpace(reg.DisplayVersion)) TxtAppVersion.Text = reg.DisplayVersion;
                var regPath = !string.IsNullOrWhiteSpace(reg.InstallLocation)
                    ? reg.InstallLocation : curUninstallPath;
                var exeName = !string.IsNullOrWhiteSpace(reg.MainExePath)
                    ? Path.GetFileName(reg.MainExePath) : "";
                // Falls back to scanning the install folder when the registry does not name a main
                // executable.
                if (string.IsNullOrWhiteSpace(exeName) && Directory.Exists(regPath))
                    exeName = FindLargestExe(regPath);
                if (!string.IsNullOrWhiteSpace(reg.MainExeVersion))
                    exeVersion = reg.MainExeVersion;
                // Derive CLOSE_APPS from registry data only if field is still blank
                if (TxtCloseApps != null && string.IsNullOrWhiteSpace(TxtCloseApps.Text))
                {
                    var ca = DeriveCloseApps(reg);
                    if (!string.IsNullOrWhiteSpace(ca)) TxtCloseApps.Text = ca;
                }
            }

            // Trigger rebuild silently, then announce
            _suppressNameRebuild = false;
            RebuildPackageName();
            RebuildCommands();

            UpdateDetectionText();

            // Set only at the end of a successful apply; a load discarded as stale never reaches
            // this line.
            _sourceFullyLoaded = true;
        }

        private void ClearMsiFields()
        {
            // Clearing the path makes RebuildCommands treat the tab as having no MSI.
            _msiPath = "";
            // Bumping the generation makes any background read still running drop its result when
            // it reaches the UI thread.
            Interlocked.Increment(ref _msiLoadGen); // invalidate any in-flight async load
            _suppressNameRebuild = true;
            TxtAppName.Clear();
            TxtAppVersion.Clear();
            TxtProductCode.Clear();
            if (TxtPublisher      != null) TxtPublisher.Clear();
            if (TxtAppRevision    != null) TxtAppRevision.Clear();
            TxtPackageName.Clear();
            if (TxtCloseApps != null) TxtCloseApps.Clear();
            // The template folder is reset to the configured path rather than emptied.
            TxtTemplateFolder.Text = _cfg?.TemplateFolderPath ?? "";
            if (TxtMsiArgumentList != null) TxtMsiArgumentList.Clear();
            if (TxtAdditionalArgs  != null) TxtAdditionalArgs.Clear();

            // This flag is raised only around the two SetCombo calls, which reset the combos to
            // their config defaults.
            _suppressVisibilityUpdate = true;
            SetCombo(CmbCreateMst,          _cfg?.CreateMST             ?? false);
            SetCombo(CmbRemoveDesktop,      _cfg?.RemoveDesktopShortcut ?? false);
            _suppressVisibilityUpdate = false;

            // Restore default publisher from config
            var pub = string.IsNullOrWhiteSpace(_cfg?.IntuneSettings?.IntuneAppVendor)
                ? _cfg?.IntuneSettings?.Publisher ?? ""
                : _cfg!.IntuneSettings.IntuneAppVendor;
            TxtPublisher.Text = pub;

            // Restore install/uninstall commands from config when a Template Folder
            // is configured.
            bool hasTemplate = !string.IsNullOrWhiteSpace(_cfg?.TemplateFolderPath);
            // Configured commands are restored only when a template folder is configured;
            // otherwise the command boxes keep their current text.
            if (hasTemplate)
            {
                if (TxtInstallCmd    != null) TxtInstallCmd.Text    = _cfg?.IntuneSettings?.InstallCommand    ?? "";
                if (TxtUninstallCmd  != null) TxtUninstallCmd.Text  = _cfg?.IntuneSettings?.UninstallCommand  ?? "";
            }
            UpdateCommandRowVisibility(hasTemplate);

            _suppressNameRebuild = false;
        }

        /// <summary>
        /// Has an empty body, so calling it changes no state.
        /// </summary>
        private void ClearMsiDetectionFields() { }

        // ─────────────────────────────────────────────────────────────────────
        // Rebuild & derive
        // ─────────────────────────────────────────────────────────────────────

        private void AppField_TextChanged(object? sender, TextChangedEventArgs e)
        {
            // Skipped while fields are being set in bulk; the bulk writer rebuilds once
            // afterwards.
            if (_suppressNameRebuild) return;
            RebuildPackageName();
            RebuildCommands();
        }

        /// <summary>
        /// Rebuilds the uninstall command and the detection text when the
        /// ProductCode is edited.
        /// </summary>
        private void ProductCode_TextChanged(object? sender, TextChangedEventArgs e)
        {
            // The package name is not rebuilt here because the product code is not one of its
            // parts.
            if (_suppressNameRebuild) return;
            RebuildCommands();
            UpdateDetectionText();
        }

        /// <summary>
        /// Rebuilds the install/uninstall commands when the MSI argument boxes change.
        /// </summary>
        private void MsiArgs_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_suppressNameRebuild) return;
            RebuildCommands();
        }

        private void RebuildPackageName()
        {
            // Guard against call before controls are initialized.
            if (TxtPackageName == null || TxtPublisher == null ||
                TxtAppName == null || TxtAppVersion == null) return;

            // Example: publisher "Big Vendor", name "My App", version "2.1.0" and a blank revision
            // give "BigVendor_MyApp_2.1.0_01". A part left empty after sanitising is skipped, so a
            // missing version gives "BigVendor_MyApp_01".
            var pub  = Sanitize(TxtPublisher.Text);
            var nm   = Sanitize(TxtAppName.Text);
            var ver  = Sanitize(TxtAppVersion.Text);
            var rev  = Sanitize(TxtAppRevision?.Text ?? "01");
            // A revision that is blank, or that sanitising strips to nothing, becomes "01".
            if (string.IsNullOrEmpty(rev)) rev = "01";

            var parts = new[] { pub, nm, ver, rev }.Where(s => !string.IsNullOrEmpty(s));
            TxtPackageName.Text = string.Join("_", parts);
        }

        private static string Sanitize(string s)
            => Regex.Replace(s?.Trim() ?? "", @"[^\w\.\-()\[\]]", "");

        private void RebuildCommands()
        {
            if (TxtInstallCmd == null || TxtUninstallCmd == null) return;

            // Picks between three branches: template folder set, MSI loaded without a template, or
            // neither.
            bool hasTemplate = !string.IsNullOrWhiteSpace(TxtTemplateFolder?.Text.Trim() ?? "");
            bool createMst   = ComboIsYes(CmbCreateMst);

            var filename = string.IsNullOrEmpty(_msiPath) ? "" : Path.GetFileName(_msiPath);
            var mstName  = string.IsNullOrEmpty(filename) ? ""
                : Path.GetFileNameWithoutExtension(filename) + ".mst";

            var productCode = TxtProductCode?.Text.Trim() ?? "";
            var msiArgs     = TxtMsiArgumentList?.Text.Trim() ?? "";
            var additionalArgs = (TxtAdditionalArgs?.Text.Trim()) ?? "";

            if (hasTemplate)
            {
                UpdateCommandRowVisibility(true);
                // A configured command is never overwritten here. Without one, the selected app's
                // PSADT command is used, and failing that the default toolkit command line.
                bool hasInstall   = !string.IsNullOrWhiteSpace(_cfg?.IntuneSettings?.InstallCommand);
                bool hasUninstall = !string.IsNullOrWhiteSpace(_cfg?.IntuneSettings?.UninstallCommand);
                if (!hasInstall)
                    TxtInstallCmd.Text = !string.IsNullOrWhiteSpace(_staticSelectedApp?.PSADTInstallCommand)
                        ? _staticSelectedApp!.PSADTInstallCommand
                        : @"powershell.exe -ExecutionPolicy Bypass -NonInteractive -WindowStyle Hidden -File ""Invoke-AppDeployToolkit.ps1"" -DeploymentType Install";
                if (!hasUninstall)
                    TxtUninstallCmd.Text = !string.IsNullOrWhiteSpace(_staticSelectedApp?.PSADTUninstallCommand)
                        ? _staticSelectedApp!.PSADTUninstallCommand
                        : @"powershell.exe -ExecutionPolicy Bypass -NonInteractive -WindowStyle Hidden -File ""Invoke-AppDeployToolkit.ps1"" -DeploymentType Uninstall";
            }
            else if (!string.IsNullOrEmpty(filename))
            {
                UpdateCommandRowVisibility(true);
                // Install arguments come from pending install args first, then the argument box,
                // then "/qn /norestart".
                var msiArgsEffective = !string.IsNullOrWhiteSpace(_pendingMsiInstallArgs)
                    ? _pendingMsiInstallArgs
                    : !string.IsNullOrWhiteSpace(msiArgs) ? msiArgs : "/qn /norestart";
                var uninstallArgs    = !string.IsNullOrWhiteSpace(_pendingMsiUninstallArgs)
                    ? _pendingMsiUninstallArgs : "/qn /norestart";

                // Example: "setup.msi" with no other args gives "setup.msi /qn /norestart"; the
                // install filename is written unquoted.
                TxtInstallCmd.Text = (filename + " " + msiArgsEffective).Trim();
                // Product code wins; otherwise fall back to the quoted MSI filename.
                var uninstallBase = string.IsNullOrWhiteSpace(productCode) ? $"\"{filename}\"" : productCode;
                TxtUninstallCmd.Text = (uninstallBase + " " + uninstallArgs).Trim();
            }
            else
            {
                UpdateCommandRowVisibility(true);
                // With no template and no MSI, both commands are emptied.
                TxtInstallCmd.Text   = "";
                TxtUninstallCmd.Text = "";
            }
        }
    }
}
