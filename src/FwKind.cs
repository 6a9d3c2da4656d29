using System.Windows;
using WpfControls = System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// Node kinds for the firewall rules tree.
    /// </summary>
    public enum FwKind
    {
        Root,
        Group,
        Managed,
        Wix,
        Foreign,
    }
}
