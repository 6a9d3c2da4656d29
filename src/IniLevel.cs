/*
 * Defines the four nesting levels of an INI tree, root to entry.
 */
using System.Windows;
using WpfControls = System.Windows.Controls;

namespace SwiftPack.Views
{
    public enum IniLevel
    {
        Root,
        File,
        Section,
        Entry,
    }
}
