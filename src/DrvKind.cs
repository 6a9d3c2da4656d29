/*
 * Defines five tree node kinds, from Root through Difx and Foreign.
 */
using Microsoft.Win32;
using System.Windows;
using WpfControls = System.Windows.Controls;

namespace SwiftPack.Views
{
    public enum DrvKind
    {
        Root,
        Group,
        Managed,
        Difx,
        Foreign,
    }
}
