/*
 * Lets code written against IAutoPackageContext drive the auto package page. Tab switching and
 * flow aborts are marshalled onto the page's dispatcher. The intunewin notice, the pending-chain
 * hand-off and the message box flag go straight to the page or the shared flag.
 */
using System;

namespace SwiftPack.Views;

/// <summary>
/// Adapter that exposes <see cref="AutoPackagePage"/> through <see cref="IAutoPackageContext"/>.
/// </summary>
internal sealed class AutoIntunewinContext : IAutoPackageContext
{
    private readonly AutoPackagePage _host;
    public AutoIntunewinContext(AutoPackagePage host) => _host = host;

    public void ActivateTopTab(string tabName) => _host.Dispatcher.Invoke(() => _host.ActivateTopTab(tabName));

    // Forwards to the shared AutoShowMessageBox flag.
    public bool ShowMessageBox
    {
        get => AutoShowMessageBox.Value;
        set => AutoShowMessageBox.Value = value;
    }

    public void NotifyIntunewinCreated(string intunewinPath)
    {
        // This runs on the caller's thread, unlike the tab and abort calls. The page takes the
        // path before any OnIntunewinCreated subscriber is invoked.
        _host.CaptureIntunewinPath(intunewinPath);
        _host.OnIntunewinCreated?.Invoke(intunewinPath);
    }

    public Action? ConsumePendingAfterExecuteChain() => _host.ConsumePendingAfterExecuteChain();

    public void NotifyAutoFlowAborted() => _host.Dispatcher.Invoke(() => _host.AbortAutoFlow());
}
