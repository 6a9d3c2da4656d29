namespace SwiftPack.Services;

/// <summary>
/// The Publish step's pending ".intunewin create, then clean up and navigate" context: the tab it
/// started from and the package folder. While it is set, the Auto Package chain leaves the
/// IntuneWin fill to that step.
/// </summary>
public static class PublishCreateNavCleanupContext
{
    private static readonly object _lock = new();
    private static string _tabId = "", _packageFolder = "";

    /// <summary>True when a context is set, with its tab id and package folder.</summary>
    public static bool GetTabAndPackageFolder(out string tabId, out string packageFolder)
    {
        lock (_lock)
        {
            tabId = _tabId;
            packageFolder = _packageFolder;
            return !string.IsNullOrWhiteSpace(tabId);
        }
    }
}
