/*
 * Declares three interfaces through which views start and follow an automated packaging run. The
 * first starts a run and marks its silent phases. The second covers page-level context: switching
 * tabs, suppressing message boxes, reporting a created .intunewin file and an aborted flow. The
 * third hosts a silent run with an optional owner window and starts the package chain.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SwiftPack.Models;

namespace SwiftPack.Views
{
    public interface IAutoPackageHost
    {
        /// <summary>
        /// Only the install command, uninstall command and app name are required. Every other
        /// argument defaults to an empty string or false, so a caller passes just the parts it has.
        /// </summary>
        void RunPsadtCommandAndThenAutoPackage(string installCmd, string uninstallCmd, string appName,
            string sourceAppName = "", string appVendor = "", string appVersion = "", string closeApps = "",
            string uninstallPath = "", string templateFolder = "", string downloadedFile = "",
            bool doCreatePackage = false, bool doInstallPkg = false, bool doUninstallPkg = false,
            string pkgInstallArgs = "", string pkgUninstallArgs = "", string unifiedLogPath = "",
            string copyLogsToDocuments = "", string copyCsvToDocuments = "", string copyHtmlToDocuments = "",
            string copyTxtToDocuments = "", string copyDocxToDocuments = "");

        void NavigateAndTriggerAutoPackage(string filePath, string appVendor = "", string appName = "",
            string closeApps = "", bool doInstallPkg = false, bool doUninstallPkg = false,
            string pkgTemplateFolder = "", string appVersion = "", string uninstallPath = "");

        AutoPackagePage AutoPackagePage { get; }

        void CancelSilentRun();

        void BeginSilentPhase(string phase);

        void EndSilentPhase();
    }

    public interface IAutoPackageContext
    {
        void ActivateTopTab(string tabName);
        bool ShowMessageBox { get; set; }
        void NotifyIntunewinCreated(string intunewinPath);
        /// <summary>
        /// The return type is a nullable delegate, so a caller must check for null before invoking
        /// it.
        /// </summary>
        Action? ConsumePendingAfterExecuteChain();
        void NotifyAutoFlowAborted();
    }

    public interface IAutoSilentHost
    {
        /// <summary>
        /// Both members are nullable, so an implementer may report no owner window or no page.
        /// </summary>
        Window? OwnerWindow { get; }
        AutoPackagePage? AutoPackagePage { get; }
        void BeginSilentPhase(string phase);
        void EndSilentPhase();
        /// <summary>
        /// Unlike the host methods above, every argument here is required and none has a default.
        /// </summary>
        void StartAutoPackageChain(string downloadedFile, string pkgInstallArgs, string pkgUninstallArgs,
            string appVendor, string appName, string closeApps, string appVersion,
            string uninstallPath, string templateFolder, bool doInstallPkg, bool doUninstallPkg);
    }
}
