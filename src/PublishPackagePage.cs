/*
 * Static option lists, a settings file path and small helpers for a WPF page that turns form
 * controls into plain strings. The text helpers trim a TextBox or ComboBox value and fall back to
 * an empty string when it is absent. Radio turns a flag into "Yes" or "No". GetReqConditions
 * collects requirement names laid out as rows in a StackPanel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SwiftPack.Views
{
    public partial class PublishPackagePage : Page
    {
        /// <summary>
        /// The path is built from the machine's Program Files folder, not the user's profile.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Solvelix", "SwiftPack Studio", "Templates", "IntuneSettings.json");

        /// <summary>
        /// Both a null TextBox and a null Text give an empty string, and surrounding whitespace is
        /// removed, so "  abc " becomes "abc".
        /// </summary>
        internal static string BoxText(TextBox tb) => tb?.Text?.Trim() ?? "";
        private static readonly string[] CategoryOptions = {
            "(Not configured)", "Business", "Computer management",
            "Productivity", "Development tools", "Data management",
            "Utilities", "Photo & video", "Other"
        };
        private static readonly string[] RestartOptions = {
            "Determine behaviour based on return codes",
            "No specific action",
            "App install may force a device restart",
            "Intune will force a mandatory device restart"
        };
        private static readonly string[] MinOsOptions = {
            "Windows 10 1607","Windows 10 1703","Windows 10 1709","Windows 10 1803",
            "Windows 10 1809","Windows 10 1903","Windows 10 1909","Windows 10 2004",
            "Windows 10 20H2","Windows 10 21H1","Windows 10 21H2","Windows 10 22H2",
            "Windows 11 21H2","Windows 11 22H2","Windows 11 23H2","Windows 11 24H2"
        };
        /// <summary>
        /// Each entry pairs a return code with its result type, so "3010" maps to "Soft reboot".
        /// </summary>
        private static readonly (string code, string type)[] _defaultReturnCodes = new[] {
            ("0","Success"),("1707","Success"),("3010","Soft reboot"),
            ("1641","Hard reboot"),("1618","Retry")
        };

        private static readonly string[] OperatorOptions = {
            "Equal to","Not equal to","Greater than","Greater than or equal to","Less than","Less than or equal to"
        };
        private static readonly string[] FileMethodOptions = {
            "File or folder exists","Date modified","Date created","String (version)","Size in MB"
        };
        private static readonly string[] RegMethodOptions = {
            "Key exists","Key does not exist","Value exists","Value does not exist",
            "String comparison","Integer comparison","Version comparison"
        };
        /// <summary>
        /// Gives false only for the four existence methods in RegMethodOptions. The comparison
        /// methods, an empty string and any other text give true, and matching is exact and
        /// case-sensitive.
        /// </summary>
        internal static bool HasValue(string m) =>
            m != "Key exists" && m != "Key does not exist" &&
            m != "Value exists" && m != "Value does not exist";

        /// <summary>
        /// An empty selection, or an item that is not a ComboBoxItem, gives an empty string.
        /// </summary>
        internal static string SelName(ComboBox c) =>
            (c.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim() ?? "";

        /// <summary>
        /// Unlike BoxText, this guards only against a null TextBox and assumes Text itself is not null.
        /// </summary>
        internal static string V(TextBox? t) => t?.Text.Trim() ?? "";

        // ── Report search highlighting ────────────────────────────

        private static readonly Brush ReportHlBrush        = new SolidColorBrush(Color.FromRgb(255, 235, 59));   // yellow
        private static readonly Brush ReportHlCurrentBrush = new SolidColorBrush(Color.FromRgb(255, 167, 38));   // orange
        private static readonly Brush ReportHlFg           = Brushes.Black;

        internal static string Radio(bool b) => b ? "Yes" : "No";

        /// <summary>
        /// Non-Grid children of the panel are ignored, and within each Grid only StackPanels in
        /// column 0 are read. Names come back in panel order.
        /// </summary>
        internal static List<string> GetReqConditions(StackPanel panel)
        {
            var conditions = new List<string>();
            foreach (var child in panel.Children)
            {
                if (child is Grid g)
                    foreach (var gc in g.Children)
                        if (gc is StackPanel sp && Grid.GetColumn(sp) == 0)
                        {
                            // Skip(1) passes over the first TextBlock. A StackPanel with fewer
                            // than two TextBlocks gives null here, so its name is empty and it is
                            // not added.
                            var name = sp.Children.OfType<TextBlock>().Skip(1).FirstOrDefault()?.Text?.Trim() ?? "";
                            if (!string.IsNullOrWhiteSpace(name))
                                conditions.Add(name);
                        }
            }
            return conditions;
        }

        private record MsiProperties(string ProductCode, string InstallDir, string MainExe);
    }
}
