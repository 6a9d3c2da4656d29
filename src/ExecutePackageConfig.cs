using System;
using System.IO;

namespace SwiftPack.Views
{
    /// <summary>
    /// Run settings of the Execute Package page, following CreatePackageConfig: the per-run
    /// copy-to-Documents override that MainWindow and AutoSilentRunner set.
    /// </summary>
    public class ExecutePackageConfig
    {
        /// <summary>Where the deployment's logs are copied for this run (a folder, or Yes for the package's Documents); null = no copy.</summary>
        public static string? RuntimeCopyLogsOverride { get; set; }

        /// <summary>
        /// The folder a copy-to-Documents value names: Yes gives the package's Documents folder, a
        /// rooted path gives itself, anything else (No, blank) gives null.
        /// </summary>
        public static string? CopyTarget(string? value, string packageRoot) =>
            value is null ? null
            : value.Equals("Yes", StringComparison.OrdinalIgnoreCase) ? Path.Combine(packageRoot, "Documents")
            : Path.IsPathRooted(value) ? value : null;
    }
}
