/*
 * Defines three node kinds: a root, dialogs and their controls.
 */
using System.Windows;
using WpfControls = System.Windows.Controls;

namespace SwiftPack.Views
{
    public enum DlgKind
    {
        Root,
        Dialog,
        Control,
    }
}
