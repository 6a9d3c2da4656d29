using System;
using System.Windows.Forms;

namespace SwiftPack.Engine;

/// <summary>
/// Folder picker of the Auto Package page: the system folder dialog, owned by the calling window.
/// </summary>
public static class ShellFolderPicker
{
    /// <summary>Returns the chosen folder, or null when the dialog is cancelled.</summary>
    public static string? Browse(IntPtr owner, string title, string initialPath, bool showNewFolderButton = false)
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = title,
            UseDescriptionForTitle = true,
            InitialDirectory = initialPath,
            ShowNewFolderButton = showNewFolderButton,
        };
        return dlg.ShowDialog(new OwnerWindow(owner)) == DialogResult.OK ? dlg.SelectedPath : null;
    }

    private sealed class OwnerWindow : IWin32Window
    {
        public OwnerWindow(IntPtr handle) => Handle = handle;
        public IntPtr Handle { get; }
    }
}
