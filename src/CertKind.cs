/*
 * Defines five node kinds, Root through Foreign, for a certificate tree.
 */
using Microsoft.Win32;
using System.Windows;
using WpfControls = System.Windows.Controls;

namespace SwiftPack.Views
{
    public enum CertKind
    {
        Root,
        Group,
        Managed,
        Signing,
        Foreign,
    }
}
