/*
 * Defines ODBC tree node kinds: root, groups, drivers, translators and data sources.
 */
using Microsoft.Win32;
using System.Windows;
using WpfControls = System.Windows.Controls;

namespace SwiftPack.Views
{
    public enum OdbcKind
    {
        Root,
        Group,
        Driver,
        Translator,
        DataSource,
    }
}
