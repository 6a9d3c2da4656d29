using System.Collections.Generic;
using SwiftPack.Views;

namespace SwiftPack.Services;

/// <summary>
/// Main-window state the pages share: the list of Intune app entries (the .intunexml apps) that
/// the Publish prefill looks an app up in by IntuneAppName.
/// </summary>
public sealed class MainWindowViewModel
{
    public static MainWindowViewModel Instance { get; } = new();

    /// <summary>The main window's view model (this instance).</summary>
    public MainWindowViewModel MainWindow => this;

    public List<IntuneAppEntry> IntuneAppList { get; } = new();
}

/// <summary>An Intune app entry: the app record plus its Intune requirement sizes.</summary>
public class IntuneAppEntry : AutoPackageAppEntry
{
    public string RequiredDiskSpaceMB { get; set; } = "";
    public string RequiredMemoryMB { get; set; } = "";
}
