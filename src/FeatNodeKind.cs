/*
 * Defines feature tree node kinds: features, components, and file, registry and shortcut
 * categories.
 */
using System.ComponentModel;
using System.Windows;
using WpfControls = System.Windows.Controls;

namespace SwiftPack.Views
{
    public enum FeatNodeKind
    {
        Feature,
        Component,
        FilesCat,
        RegistryCat,
        ShortcutsCat,
    }
}
