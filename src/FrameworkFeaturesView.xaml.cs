using System.Windows;
using WpfControls = System.Windows.Controls;

namespace SwiftPack.Views
{
    /// <summary>
    /// Node kinds for the framework features tree.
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
