using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SwiftPack.Engine;

namespace SwiftPack.Views;

/// <summary>
/// Quick Create Package scanner page.
/// Supports MSI installers (MSI tab) and EXE/script installers (EXE tab).
/// </summary>
public partial class AutoPackagePage : Page
{
    // ── AUTO TRIGGER from SOURCE button ──────────────────────────
    // Called by MainWindow when btnDownloadInstall is clicked.
    // Waits up to 15s for the source to finish loading, flushes staged values
    // into the page and config, then clicks Create Package if it is enabled.
    public async Task TriggerAutoCreate()
    {
        // Set before any waiting so the Create click raised at the end is not refused by the
        // _sourceFullyLoaded check in OnCreateClick.
        _triggeredFromSourceDownload = true; // bypasses _sourceFullyLoaded check in OnCreateClick
        SwitchToPackageTab();
        // The waited counter starts at 200 to count this delay, so the whole wait stays near the
        // 15s limit.
        await Task.Delay(200); // let page render
        // Wait for source to fully load (FileVersion, ProductCode etc.) up to 15s
        for (int waited = 200;
             !_sourceFullyLoaded && waited < 15000;
             waited += 300)
        {
            // Polls every 300ms. Starting from 200 and stepping by 300, the loop gives up after
            // about 50 checks, once waited reaches 15000.
            await Task.Delay(300);
        }
        // Runs on the UI thread, because everything below reads and writes controls and page
        // state.
        await Dispatcher.InvokeAsync(() =>
        {
            // Checked again here because the loop can also end by timing out. Returning leaves
            // every staged value in place and does not click Create.
            if (!_sourceFullyLoaded) return;  // source data not ready yet, give up gracefully
       
            // Flush staged values into their targets so the creation below reads them.
            if (!string.IsNullOrWhiteSpace(_staticPendingTemplateFolder))
            {
                // Each static staged value is copied into its instance field and then blanked, so
                // it is used by one trigger only. A blank or whitespace static value leaves the
                // instance field as it was.
                _pendingTemplateFolderUI = _staticPendingTemplateFolder;
                _staticPendingTemplateFolder = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingCreateIntunewin))
            {
                _pendingCreateIntunewin = _staticPendingCreateIntunewin;
                _staticPendingCreateIntunewin = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingPublishToIntune))
            {
                _pendingPublishToIntune = _staticPendingPublishToIntune;
                _staticPendingPublishToIntune = "";
            }
            // Copy publish flag into the trigger var too.
            if (!string.IsNullOrWhiteSpace(_pendingPublishToIntune))
            {
                // Must run before the publish block further down, which blanks
                // _pendingPublishToIntune.
                _pendingAutoPublishAfterUninstall = _pendingPublishToIntune;
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingAssignToGroup))
            {
                _pendingAssignToGroup = _staticPendingAssignToGroup;
                _staticPendingAssignToGroup = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingMsiInstallArgs))
            {
                _pendingMsiInstallArgs = _staticPendingMsiInstallArgs;
                _staticPendingMsiInstallArgs = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingMsiUninstallArgs))
            {
                _pendingMsiUninstallArgs = _staticPendingMsiUninstallArgs;
                _staticPendingMsiUninstallArgs = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDeploymentType))
            {
                _pendingDeploymentType = _staticPendingDeploymentType;
                _staticPendingDeploymentType = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDetectionType))
            {
                _pendingDetectionType = _staticPendingDetectionType;
                _staticPendingDetectionType = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDetTypeMSI))
            {
                _pendingDetTypeMSI = _staticPendingDetTypeMSI;
                _staticPendingDetTypeMSI = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDetTypeFile))
            {
                _pendingDetTypeFile = _staticPendingDetTypeFile;
                _staticPendingDetTypeFile = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDetTypeRegistry))
            {
                _pendingDetTypeRegistry = _staticPendingDetTypeRegistry;
                _staticPendingDetTypeRegistry = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDetTypeScript))
            {
                _pendingDetTypeScript = _staticPendingDetTypeScript;
                _staticPendingDetTypeScript = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingRulesFormat))
            {
                _pendingRulesFormat = _staticPendingRulesFormat;
                _staticPendingRulesFormat = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDescription))
            {
                _pendingDescription = _staticPendingDescription;
                _staticPendingDescription = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingGroupName))
            {
                _pendingGroupName = _staticPendingGroupName;
                _staticPendingGroupName = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDependency1))
            {
                _pendingDependency1 = _staticPendingDependency1;
                _staticPendingDependency1 = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDependency2))
            {
                _pendingDependency2 = _staticPendingDependency2;
                _staticPendingDependency2 = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDependency3))
            {
                _pendingDependency3 = _staticPendingDependency3;
                _staticPendingDependency3 = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingDependency4))
            {
                _pendingDependency4 = _staticPendingDependency4;
                _staticPendingDependency4 = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingSupersedence1))
            {
                _pendingSupersedence1 = _staticPendingSupersedence1;
                _staticPendingSupersedence1 = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingSupersedence2))
            {
                _pendingSupersedence2 = _staticPendingSupersedence2;
                _staticPendingSupersedence2 = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingSupersedence3))
            {
                _pendingSupersedence3 = _staticPendingSupersedence3;
                _staticPendingSupersedence3 = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingSupersedence4))
            {
                _pendingSupersedence4 = _staticPendingSupersedence4;
                _staticPendingSupersedence4 = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingPackageOutputFolder))
            {
                _cfg.PackageOutputFolder = _staticPendingPackageOutputFolder;
                _staticPendingPackageOutputFolder = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingCreateMst))
            {
                // Only "Yes", in any letter case, turns the combo on. Any other non-blank text
                // turns it off.
                bool createMstOn = _staticPendingCreateMst.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                if (CmbCreateMst != null) SetCombo(CmbCreateMst, createMstOn);
                _staticPendingCreateMst = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingRemoveDesktopShortcut))
            {
                bool removeDesktopOn = _staticPendingRemoveDesktopShortcut.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                if (CmbRemoveDesktop != null) SetCombo(CmbRemoveDesktop, removeDesktopOn);
                _staticPendingRemoveDesktopShortcut = "";
            }
            // Set the cfg-backed install/uninstall package values directly from the staged values.
            if (!string.IsNullOrWhiteSpace(_staticPendingInstallPackage))
            {
                // "Yes" is stored as "Administrator". Any other non-blank text is stored exactly
                // as given.
                if (_cfg != null)
                    _cfg.InstallPackage = _staticPendingInstallPackage.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                        ? "Administrator" : _staticPendingInstallPackage;
                _staticPendingInstallPackage = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingUninstallPackage))
            {
                if (_cfg != null)
                    _cfg.UninstallPackage = _staticPendingUninstallPackage.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                        ? "Administrator" : _staticPendingUninstallPackage;
                _staticPendingUninstallPackage = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingAddInstallName))
            {
                _cfg.AddInstallName = _staticPendingAddInstallName.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                _staticPendingAddInstallName = "";
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingAddInstallTitle))
            {
                _cfg.AddInstallTitle = _staticPendingAddInstallTitle.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                _staticPendingAddInstallTitle = "";
            }
            // NoModify/NoRepair/NoRemove are always written; anything but 'Yes' means off.
            _cfg.AddNoModify = _staticPendingAddNoModify.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            _cfg.AddNoRepair = _staticPendingAddNoRepair.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            _cfg.AddNoRemove = _staticPendingAddNoRemove.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            // Blanking these means a later trigger with nothing staged also turns all three flags
            // off.
            _staticPendingAddNoModify = "";
            _staticPendingAddNoRepair = "";
            _staticPendingAddNoRemove = "";
            if (_staticPendingIntuneOverrides is { } ov)
            {
                // Cleared before copying, so the overrides are applied at most once even if a
                // later step throws.
                _staticPendingIntuneOverrides = null;
                // Copy each non-empty Intune override straight into _cfg.IntuneSettings.
                if (!string.IsNullOrWhiteSpace(ov.InstallCommand)) _cfg.IntuneSettings.InstallCommand = ov.InstallCommand;
                // Blank override fields keep whatever _cfg.IntuneSettings already holds.
                if (!string.IsNullOrWhiteSpace(ov.UninstallCommand)) _cfg.IntuneSettings.UninstallCommand = ov.UninstallCommand;
                if (!string.IsNullOrWhiteSpace(ov.AllowAvailableUninstall)) _cfg.IntuneSettings.AllowAvailableUninstall = ov.AllowAvailableUninstall;
                if (!string.IsNullOrWhiteSpace(ov.InstallBehavior)) _cfg.IntuneSettings.InstallBehavior = ov.InstallBehavior;
                if (!string.IsNullOrWhiteSpace(ov.DeviceRestartBehaviour)) _cfg.IntuneSettings.DeviceRestartBehaviour = ov.DeviceRestartBehaviour;
                if (!string.IsNullOrWhiteSpace(ov.MinimumOperatingSystem)) _cfg.IntuneSettings.MinimumOperatingSystem = ov.MinimumOperatingSystem;
                if (!string.IsNullOrWhiteSpace(ov.OperatingSystemArchitecture)) _cfg.IntuneSettings.OperatingSystemArchitecture = ov.OperatingSystemArchitecture;
                if (!string.IsNullOrWhiteSpace(ov.AssignmentsRequired)) _cfg.IntuneSettings.AssignmentsRequired = ov.AssignmentsRequired;
                if (!string.IsNullOrWhiteSpace(ov.AssignmentsAvailable)) _cfg.IntuneSettings.AssignmentsAvailable = ov.AssignmentsAvailable;
                if (!string.IsNullOrWhiteSpace(ov.AssignmentsUninstall)) _cfg.IntuneSettings.AssignmentsUninstall = ov.AssignmentsUninstall;
                if (!string.IsNullOrWhiteSpace(ov.DetectionFileDetectionMethod)) _cfg.IntuneSettings.DetectionFileDetectionMethod = ov.DetectionFileDetectionMethod;
                if (!string.IsNullOrWhiteSpace(ov.DetectionFileOperator)) _cfg.IntuneSettings.DetectionFileOperator = ov.DetectionFileOperator;
                if (!string.IsNullOrWhiteSpace(ov.DetectionRegDetectionMethod)) _cfg.IntuneSettings.DetectionRegDetectionMethod = ov.DetectionRegDetectionMethod;
                if (!string.IsNullOrWhiteSpace(ov.DetectionRegOperator)) _cfg.IntuneSettings.DetectionRegOperator = ov.DetectionRegOperator;
                if (!string.IsNullOrWhiteSpace(ov.Developer)) _cfg.IntuneSettings.Developer = ov.Developer;
                if (!string.IsNullOrWhiteSpace(ov.Owner)) _cfg.IntuneSettings.Owner = ov.Owner;
                if (!string.IsNullOrWhiteSpace(ov.FeaturedApp)) _cfg.IntuneSettings.FeaturedApp = ov.FeaturedApp;
                if (!string.IsNullOrWhiteSpace(ov.Category)) _cfg.IntuneSettings.Category = ov.Category;
                if (!string.IsNullOrWhiteSpace(ov.Description)) _cfg.IntuneSettings.Description = ov.Description;
                // AssignmentsAvailable also becomes the deploy group name, on top of the
                // assignment setting above.
                if (!string.IsNullOrWhiteSpace(ov.AssignmentsAvailable)) _cfg.DeployGroupName = ov.AssignmentsAvailable;
                if (!string.IsNullOrWhiteSpace(ov.IntuneAppName)) _cfg.IntuneSettings.IntuneAppName = ov.IntuneAppName;
                if (!string.IsNullOrWhiteSpace(ov.IntuneAppVendor)) _cfg.IntuneSettings.IntuneAppVendor = ov.IntuneAppVendor;
                if (!string.IsNullOrWhiteSpace(ov.IntuneAppVersion)) _cfg.IntuneSettings.IntuneAppVersion = ov.IntuneAppVersion;
                if (!string.IsNullOrWhiteSpace(ov.InformationURL)) _cfg.IntuneSettings.InformationURL = ov.InformationURL;
                if (!string.IsNullOrWhiteSpace(ov.PrivacyURL)) _cfg.IntuneSettings.PrivacyURL = ov.PrivacyURL;
                if (!string.IsNullOrWhiteSpace(ov.Notes)) _cfg.IntuneSettings.Notes = ov.Notes;
                if (!string.IsNullOrWhiteSpace(ov.Logo)) _cfg.IntuneSettings.Logo = ov.Logo;
                if (!string.IsNullOrWhiteSpace(ov.InstallationTime)) _cfg.IntuneSettings.InstallationTime = ov.InstallationTime;
                if (!string.IsNullOrWhiteSpace(ov.UATUsers)) _cfg.IntuneSettings.UATUsers = ov.UATUsers;
            }
            if (!string.IsNullOrWhiteSpace(_staticPendingPackageTemplateFolder))
            {
                _pendingTemplateFolder = _staticPendingPackageTemplateFolder;
                // The same folder is also used as the per-app logo folder.
                _autoLogoPerAppFolder = _staticPendingPackageTemplateFolder;
                _staticPendingPackageTemplateFolder = "";
            }
            // Always overwritten, so it ends up false unless it was staged as true before this
            // trigger.
            _appTemplateFolderEnabled = _staticPendingAppTemplateFolderEnabled;
            _staticPendingAppTemplateFolderEnabled = false;
            // Runs only for a non-blank value, so an empty string leaves both template folder boxes as they are.
            if (!string.IsNullOrWhiteSpace(_pendingTemplateFolderUI))
            {
                if (TxtTemplateFolder    != null) TxtTemplateFolder.Text    = _pendingTemplateFolderUI;
                if (ExeTxtTemplateFolder != null) ExeTxtTemplateFolder.Text = _pendingTemplateFolderUI;
                _pendingTemplateFolderUI = "";
            }
            // Flush staged install lines into the correct textbox
            if (!string.IsNullOrWhiteSpace(_pendingInstallArgs) && ExeTxtInstallArgs != null)
                ExeTxtInstallArgs.Text = _pendingInstallArgs;
            // A blank staged line keeps the current textbox text. Both staged values are cleared
            // below either way.
            if (!string.IsNullOrWhiteSpace(_pendingUninstallArgs) && ExeTxtUninstallArgs != null)
                ExeTxtUninstallArgs.Text = _pendingUninstallArgs;
            _pendingInstallArgs    = "";
            _pendingUninstallArgs  = "";

            // Switch to the right tab BEFORE rebuilding - ensures correct panel
            // is active and correct RebuildCommands/RebuildPackageName branch runs
            bool isExeSrc = !string.IsNullOrWhiteSpace(_exePath);
            bool isMsiSrc = !string.IsNullOrWhiteSpace(_msiPath);
            if (isExeSrc && TabExe != null && !TabExe.IsSelected)
                MainTabControl.SelectedIndex = 1;
            else if (isMsiSrc && TabMsi != null && !TabMsi.IsSelected)
                MainTabControl.SelectedIndex = 0;

            // Now tab reflects actual source - safe to read IsSelected
            bool exeTab = TabExe?.IsSelected == true;

            // Flush staged app fields into correct UI textboxes - staging pattern required
            // because page loads asynchronously, UI textboxes not ready when intent is set
            if (!string.IsNullOrWhiteSpace(_pendingAppVendor))
            {
                // Only the active tab's box gets the value. The staged value is cleared even if
                // that control does not exist.
                if (exeTab && ExeTxtPublisher != null) ExeTxtPublisher.Text = _pendingAppVendor;
                else if (!exeTab && TxtPublisher != null)  TxtPublisher.Text = _pendingAppVendor;
                _pendingAppVendor = "";
            }
            if (!string.IsNullOrWhiteSpace(_pendingAppName))
            {
                if (exeTab && ExeTxtAppName != null) ExeTxtAppName.Text = _pendingAppName;
                else if (!exeTab && TxtAppName != null) TxtAppName.Text = _pendingAppName;
                _pendingAppName = "";
            }
            // Same staged-into-UI pattern for the close-apps list.
            if (!string.IsNullOrWhiteSpace(_pendingCloseApps))
            {
                if (exeTab && ExeTxtCloseApps != null) ExeTxtCloseApps.Text = _pendingCloseApps;
                else if (!exeTab && TxtCloseApps != null) TxtCloseApps.Text = _pendingCloseApps;
                _pendingCloseApps = "";
            }
            if (!string.IsNullOrWhiteSpace(_pendingAppVersion))
            {
                if (exeTab && ExeTxtAppVersion != null) ExeTxtAppVersion.Text = _pendingAppVersion;
                else if (!exeTab && TxtAppVersion != null) TxtAppVersion.Text = _pendingAppVersion;
                _pendingAppVersion = "";
            }
            if (!string.IsNullOrWhiteSpace(_pendingUninstallPath))
            {
                // The uninstall path only has a box on the EXE tab, so it goes there whichever tab
                // is active.
                if (ExeTxtUninstallSource != null) ExeTxtUninstallSource.Text = _pendingUninstallPath;
                _pendingUninstallPath = "";
            }
            if (!string.IsNullOrWhiteSpace(_pendingCreateIntunewin))
            {
                if (_cfg != null) _cfg.CreateIntunewin = _pendingCreateIntunewin.Equals("Yes", System.StringComparison.OrdinalIgnoreCase);
                _pendingCreateIntunewin = "";
            }
            if (!string.IsNullOrWhiteSpace(_pendingPublishToIntune))
            {
                // Publishing set to Yes also sets _autoTriggerSave. A No only clears
                // PublishToIntune.
                bool val = _pendingPublishToIntune.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                if (_cfg != null) _cfg.PublishToIntune = val;
                // When publish is No, _autoTriggerSave is left as it was, not set back to false.
                if (val) _autoTriggerSave = true;
                _pendingPublishToIntune = "";
            }
            if (!string.IsNullOrWhiteSpace(_pendingAssignToGroup))
            {
                if (_cfg != null) _cfg.AssignToGroup = _pendingAssignToGroup.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                _pendingAssignToGroup = "";
            }

            // Rebuild commands - page is fully ready at this point with all fields populated
            if (exeTab) ExeRebuildCommands(); else RebuildCommands();

            // Rebuild package name from completed source data - new download may
            // have different version or vendor to what the page was opened with
            if (exeTab) ExeRebuildPackageName(); else RebuildPackageName();

            // The rebuilds above run before the remaining staged values are used, so those values
            // do not affect the generated commands or package name.
            if (!string.IsNullOrWhiteSpace(_pendingDeploymentType))
            {
                // No UI to set - just consume the staged value and clear.
                _pendingDeploymentType = "";
            }
            // Rules format checkboxes - store intent for exact restore
            bool wantMsi    = _pendingDetTypeMSI.Equals("Yes",       StringComparison.OrdinalIgnoreCase);
            bool wantFile   = _pendingDetTypeFile.Equals("Yes",      StringComparison.OrdinalIgnoreCase);
            bool wantReg    = _pendingDetTypeRegistry.Equals("Yes",  StringComparison.OrdinalIgnoreCase);
            // Store detection intent for publishing
            _publishDetWantMsi    = wantMsi;
            _publishDetWantFile   = wantFile;
            _publishDetWantReg    = wantReg;
            // clear the staged detection values
            _pendingDetTypeMSI    = _pendingDetTypeFile = _pendingDetTypeRegistry = _pendingDetTypeScript = _pendingRulesFormat = "";

            if (!string.IsNullOrWhiteSpace(_pendingDetectionType))
            {
                // No UI to set - detection intent is held in _publishDetWant*.
                _pendingDetectionType = "";
            }
            if (!string.IsNullOrWhiteSpace(_pendingDescription))
            {
                // No UI to set - just clear the staged description.
                _pendingDescription = "";
            }
            if (!string.IsNullOrWhiteSpace(_pendingGroupName))
            {
                // No UI to set - just clear the staged group name.
                _pendingGroupName = "";
            }

            // Raising Click runs the same handlers as a user press. Nothing happens if the button
            // is missing or disabled, for example when the fields are still incomplete.
            if (BtnCreate is Button btnCreate && btnCreate.IsEnabled)
                btnCreate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        });
    }

    // ── SOURCE HEADER ─────────────────────────────────────────────

    /// <summary>
    /// Called by MainWindow when the header source panel browse button fires.
    /// Detects MSI vs EXE/PS1/BAT and loads into the correct tab's path field - exactly as if the user had used that tab's own Browse button.
    /// MSI properties are loaded automatically (same as manual browse/drag-drop).
    /// </summary>
    private void LoadSourceFromHeader(string src)
    {
        // The handler is unhooked while setting the text so this assignment does not start another
        // source load.
        HdrTxtSource.TextChanged -= HdrTxtSource_TextChanged;
        HdrTxtSource.Text = src;
        HdrTxtSource.TextChanged += HdrTxtSource_TextChanged;

        bool isMsi = IsMsiSource(src);
        // The MSI check takes priority. A folder with an MSI anywhere inside counts as MSI, and
        // any other existing folder counts as EXE. So the last branch below only runs for missing
        // paths or unlisted extensions.
        bool isExe = !isMsi && IsExeSource(src);

        if (isMsi)
        {
            // Switch to MSI tab - RebuildCommands in MSI tab
            MainTabControl.SelectedIndex = 0;
            // Clear any stale EXE tab path so IsExeTab() doesn't follow it
            LoadNewMsiSource(src);
            // The EXE box is cleared with its handler unhooked, so _exePath is reset here by hand
            // instead.
            if (ExeTxtSource != null)
            {
                ExeTxtSource.TextChanged -= ExeTxtSource_TextChanged;
                ExeTxtSource.Clear();
                ExeTxtSource.TextChanged += ExeTxtSource_TextChanged;
            }
            _exePath          = "";
            _exeUninstallPath = "";
        }
        else if (isExe)
        {
            // Switch to EXE tab - ExeRebuildCommands in EXE tab
            MainTabControl.SelectedIndex = 1;
            // Clear any stale MSI tab path so IsExeTab() doesn't follow it
            _msiPath = "";
            // TxtSource is cleared with its handler detached so clearing does not start a reload.
            TxtSource.TextChanged -= TxtSource_TextChanged;
            TxtSource.Clear();
            TxtSource.TextChanged += TxtSource_TextChanged;
            if (ExeTxtSource != null)
                ExeTxtSource.Text = src; // populates _exePath via ExeTxtSource_TextChanged
        }
        else
        {
            // Neither MSI nor EXE yet - clear both tabs' fields and source paths.
            ClearMsiFields();
            ClearMsiDetectionFields();
            ExeClearFields();

            if (ExeTxtSource != null)
            {
                ExeTxtSource.TextChanged -= ExeTxtSource_TextChanged;
                ExeTxtSource.Clear();
                ExeTxtSource.TextChanged += ExeTxtSource_TextChanged;
            }
            _msiPath = "";
            TxtSource.TextChanged -= TxtSource_TextChanged;
            TxtSource.Clear();
            TxtSource.TextChanged += TxtSource_TextChanged;
        }
    }

    /// <summary>Returns true if the path points to an MSI file or a folder containing one.</summary>
    private static bool IsMsiSource(string src)
    {
        // An existing file is judged only by its extension, without opening it.
        if (System.IO.File.Exists(src))
            return src.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        // Searches every subfolder, skipping unreadable ones, so a large tree can take a while.
        // The call runs on the calling (UI) thread.
        if (System.IO.Directory.Exists(src))
            return System.IO.Directory.EnumerateFiles(src, "*.msi", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).Any();
        return false;
    }

    /// <summary>Returns true if the path looks like an EXE/PS1/BAT installer.</summary>
    private static bool IsExeSource(string src)
    {
        if (System.IO.Directory.Exists(src)) return true; // folder - let EXE tab handle it
        // A file with any other extension makes this return false.
        string[] exts = { ".exe", ".ps1", ".bat", ".cmd", ".msp", ".appx", ".msix" };
        return System.IO.File.Exists(src)
            && exts.Any(ext => src.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Loads a new MSI source path and auto-triggers MSI property scan. Resolves folder -> MSI path automatically.</summary>

    private void LoadNewMsiSource(string src)
    {
        // Resolve the actual MSI path (may be inside extracted ZIP temp folder)
        string msiPath = ResolveMsiFromSource(src);

        // Unhooked so the display update does not call back into source loading.
        TxtSource.TextChanged -= TxtSource_TextChanged;
        TxtSource.Text = src; // keep source path in textbox for display
        TxtSource.TextChanged += TxtSource_TextChanged;

        // Populate header source textbox so MainWindow fallback source search can always find it
        if (HdrTxtSource != null)
        {
            HdrTxtSource.TextChanged -= HdrTxtSource_TextChanged;
            HdrTxtSource.Text = src;
            HdrTxtSource.TextChanged += HdrTxtSource_TextChanged;
        }

        // Returns before _sourceFullyLoaded is changed, so a waiting TriggerAutoCreate does not
        // wait on a path that did not resolve to an MSI.
        if (string.IsNullOrEmpty(msiPath))
            return; // store as source path only - will resolve at create time

        // Always reload - user may have picked a different MSI than the one already loaded
        _msiPath = "";  // force re-read
        // Cleared before the async load starts, so the auto-create wait cannot see an earlier
        // source's ready state.
        _sourceFullyLoaded = false; // mark as loading - TriggerAutoCreate waits for this

        // Fields are cleared before the new path is set, so values from the previous MSI do not
        // mix with the new scan.
        ClearMsiFields();
        ClearMsiDetectionFields();

        _msiPath = msiPath;
        // The returned task is not awaited, so this method returns before the properties are read.
        LoadMsiPropertiesAsync(msiPath);
    }
    private void BtnCancelSource_Click(object sender, RoutedEventArgs e)
    {
        // Clear the MSI source path
        _msiPath = "";
        // _msiPath is reset before the clear, so handler work started by the text change does not
        // see the old path.
        TxtSource.Clear(); // MSI tab path field
        // Clear header source textbox - if not cleared, fallback search in
        // MainWindow will reload the old MSI after clear,
        // making the button appear to do nothing.
        if (HdrTxtSource != null)
        {
            HdrTxtSource.TextChanged -= HdrTxtSource_TextChanged;
            HdrTxtSource.Clear();
            HdrTxtSource.TextChanged += HdrTxtSource_TextChanged;
        }
        ClearMsiFields();
        ClearMsiDetectionFields();
    }
    private void BtnBrowseTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The window handle is passed as the dialog owner, so the picker stays in front of this
        // window.
        var helper = new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this));
        var picked = ShellFolderPicker.Browse(
            helper.Handle,
            "Select Template Folder",
            @"C:\",
            true);
        // A null result means the dialog was cancelled. The template box and panels are then left
        // unchanged.
        if (picked is not null)
        {
            TxtTemplateFolder.Text = picked;
            UpdatePanelVisibility();
        }
    }

    private void BtnClearTemplate_Click(object sender, RoutedEventArgs e)
    {
        TxtTemplateFolder.Clear();
    }

    /// <summary>Clears a template field by its x:Name passed via Tag. Customize uses this to blank fields the user can fill in the Intune portal.</summary>
    private void FieldClear_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn) return;
        // A missing or empty Tag does nothing.
        string target = btn.Tag?.ToString() ?? "";
        if (string.IsNullOrEmpty(target)) return;
        // FindName covers named elements in this page's scope. The visual-tree search covers boxes
        // created from templates, which FindName cannot reach.
        var box = FindName(target) as System.Windows.Controls.TextBox
                  ?? FindVisualChild<System.Windows.Controls.TextBox>(this, target);
        // Focus moves to the cleared box so the user can type straight away.
        if (box != null) { box.Clear(); box.Focus(); }
    }

    private static System.Windows.Controls.TextBox? FindVisualChild<T>(
        System.Windows.DependencyObject parent, string name)
        where T : System.Windows.DependencyObject
    {
        // Depth-first search that returns the first TextBox whose Name matches, or null if none
        // does.
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is System.Windows.Controls.TextBox tb && tb.Name == name)
                return tb;
            var found = FindVisualChild<T>(child, name);
            if (found != null) return found;
        }
        return null;
    }

    // ── MAIN TAB BUTTON HANDLERS ──────────────────────────────────
    // Called by XAML BtnTabMsi / BtnTabExe - switches tab
    private void BtnTabMsi_Click(object sender, RoutedEventArgs e)
    {
        // Tab index 0 is MSI and index 1 is EXE. The same indices are used wherever the page
        // switches tabs in code.
        MainTabControl.SelectedIndex = 0; // triggers MainTab_Changed
    }

    private void BtnTabExe_Click(object sender, RoutedEventArgs e)
    {
        MainTabControl.SelectedIndex = 1; // triggers MainTab_Changed
    }

    private void UpdateTabButtonStyles()
    {
        // The MSI/EXE header tab buttons were removed from the UI - nothing to style.
    }
    // ── REFRESH BUTTON ────────────────────────────────────────────
    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Reload ConfigFile.json - picks up any newly saved paths/defaults
        LoadConfig();
        // Defaults are applied after the reload, so fields show the values just read from the
        // file.
        ApplyConfigDefaults();
    }
    // ── CLEAR ALL ─────────────────────────────────────────────────

    private void BtnClearAll_Click(object sender, RoutedEventArgs e)
    {
        // Clear source path box (shared by both tabs)
        if (HdrTxtSource != null)
        {
            HdrTxtSource.TextChanged -= HdrTxtSource_TextChanged;
            HdrTxtSource.Clear();
            HdrTxtSource.TextChanged += HdrTxtSource_TextChanged;
        }

        // Only the active tab's fields are cleared. The header source box is cleared in both
        // cases.
        if (TabExe?.IsSelected == true)
        {
            // Exe tab - clear only exe fields, not MSI path or MSI checkboxes
            ExeTxtSource?.Clear();
            ExeTxtUninstallSource?.Clear();
            ExeTxtInstallArgs?.Clear();
            ExeTxtUninstallArgs?.Clear();
            ExeClearFields();
            // This call does nothing. It is kept so both branches follow the same clear sequence.
            ClearExeDetectionFields();
        }
        else
        {
            // MSI tab - clear only MSI-specific fields
            TxtSource.Clear();
            if (TxtMsiArgumentList != null) TxtMsiArgumentList.Clear();
            if (TxtAdditionalArgs != null) TxtAdditionalArgs.Clear();
            ClearMsiFields();
            // The MSI branch also clears the argument boxes, which the EXE branch does not have.
            ClearMsiDetectionFields();
        }

        // Reload config and re-apply defaults so UI reflects current ConfigFile.json
        LoadConfig();
        ApplyConfigDefaults();
    }

    private void ClearExeDetectionFields()
    {
        // EXE tab has no detection combo/path - intentional
    }
}
