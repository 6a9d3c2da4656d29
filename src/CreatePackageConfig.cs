/*
 * Holds the settings for building a package as nullable strings: template, output and source
 * locations, one switch per installer file type (MSI, MST, MSP, EXE, BAT, ISS, REG, CER, INF, PS1)
 * plus close-apps, install name and title, the no-modify, no-repair and no-remove switches, and
 * app vendor, name and version. The switches stay as text, and the static Flag and FlagStrict
 * helpers turn them into booleans, differing only in how they treat null.
 */
using System;

namespace SwiftPack.Views
{
    public class CreatePackageConfig
    {
        public string? PSADTTemplateFolder { get; set; }
        public string? TemplateFolder { get; set; }
        public string? PackageOutputFolder { get; set; }
        public string? SourceFolder { get; set; }
        public string? SourcePath { get; set; }

        /// <summary>
        /// Traced through the helpers: " Yes " and "TRUE" give true from both once trimmed, "no"
        /// and "" give false from both, and null gives true from Flag but false from FlagStrict.
        /// </summary>
        public string? AddMsiCommandToPs1 { get; set; }
        public string? AddMstCommandToPs1 { get; set; }
        public string? AddMspCommandToPs1 { get; set; }
        public string? AddExeCommandToPs1 { get; set; }
        public string? AddBatCommandToPs1 { get; set; }
        public string? AddIssCommandToPs1 { get; set; }
        public string? AddRegCommandToPs1 { get; set; }
        public string? AddCerCommandToPs1 { get; set; }
        public string? AddInfCommandToPs1 { get; set; }
        public string? AddPS1CommandToPs1 { get; set; }
        public string? AddCloseAppsCommandToPs1 { get; set; }

        // Returns true if a string field represents an enabled checkbox (yes/true)
        // Null means "not set" which defaults to enabled
        public static bool Flag(string? v) => v == null || string.Equals(v.Trim(), "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(v.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        // For fields where default is disabled (blank/null = off)
        public static bool FlagStrict(string? v) => v != null && (string.Equals(v.Trim(), "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(v.Trim(), "true", StringComparison.OrdinalIgnoreCase));
        public string? AddInstallName { get; set; }
        public string? AddInstallTitle { get; set; }
        public string? AddNoModify { get; set; }
        public string? AddNoRepair { get; set; }
        public string? AddNoRemove { get; set; }
        public string? AppVendor { get; set; }
        public string? AppName { get; set; }
        public string? AppVersion { get; set; }
    }
}
