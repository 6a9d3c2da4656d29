/*
 * Builds a generic page from a caller-supplied title, description and icon. It fills a bullet text
 * block from a static table keyed by title and falls back to the description when the title has no
 * entry.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace SwiftPack.Views;

public partial class PlaceholderPage : Page
{
    public PlaceholderPage(string title, string description, string icon)
    {
        // InitializeComponent must run before the assignments below, because it creates the named
        // text blocks they write to.
        InitializeComponent();
        TxtTitle.Text = title;
        TxtDescription.Text = description;
        TxtIcon.Text = icon;

        // The dictionary uses the default case-sensitive comparer, so the title must match a key
        // exactly. "Create Package" yields four bullet lines, while "create package" or any
        // unlisted title repeats the description in the bullet area.
        TxtBullets.Text = FeatureBullets.TryGetValue(title, out var bullets)
            ? bullets
            : description;
    }

    /// <summary>
    /// Shared by all instances and built once. Each value is a single string whose \n separators
    /// put one bullet on each line.
    /// </summary>
    private static readonly Dictionary<string, string> FeatureBullets = new()
    {
        ["Create Package"]      = "• Select source installation files (MSI, EXE, scripts)\n• Auto-generate SwiftPack Deploy-Application.ps1\n• Configure install/uninstall parameters\n• Set application metadata and versioning",
        ["Modify Package"]      = "• Open and edit existing SwiftPack packages\n• Update install/uninstall command lines\n• Modify pre/post-install scripts\n• Manage package assets and resources",
        ["Execute Package"]     = "• Run packages in Interactive, Silent, or NonInteractive modes\n• Test install and uninstall sequences\n• View real-time installation output\n• Capture return codes and logs",
        ["Create Intunewin"]    = "• Wrap SwiftPack packages into .intunewin format\n• Specify setup file and source folder\n• Configure content folder structure\n• Validate output for Intune compatibility",
        ["Publish & Deploy"]    = "• Connect to Intune/MEM tenant\n• Upload .intunewin packages\n• Configure detection rules and requirements\n• Assign apps to groups and devices",
        ["Auto Package"]        = "• Detect installed software automatically\n• Capture install sequences via monitoring\n• Generate SwiftPack scripts with minimal input\n• Batch process multiple applications",
        ["Perform QA"]          = "• Validate package structure and scripts\n• Check install/uninstall functionality\n• Verify detection rules\n• Generate QA report and sign-off document",
        ["Help & Documentation"] = "• SwiftPack framework documentation\n• Step-by-step user guides\n• Video tutorials and best practices\n• Troubleshooting guide and FAQ",
    };
}
