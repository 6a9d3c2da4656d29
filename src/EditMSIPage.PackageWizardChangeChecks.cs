using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SwiftPack.Views.Dialogs;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // Cache the form field names so we don't need to enumerate them for every loop
        private static readonly string[] _fieldNames =
        { 
            "PackName", 
            "Manufacturer",  
            "Version", 
            "Architecture", 
            "MsiPath", 
            "SilentArgs", 
            "UninstallCmd",  
            "ProdCode"  
        };

        // Compares current form values with the loaded package
        private bool IsFormAltered()
        {
            // Any single mismatch ends the scan, so later fields are not read once one differs.
            foreach (var name in _fieldNames)
            {
                // Find the control in the Page
                var control = FindName(name);

                // Get its current value using the helper
                string currentValue = GetValue(control);

                // Pull the matching value from the original package
                string originalValue = name switch
                {
                    "PackName" => _package.PackName,
                    "Manufacturer" => _package.Manufacturer,
                    "Version" => _package.Version,
                    "Architecture" => _package.Architecture,
                    "MsiPath" => _package.MsiPath,
                    "SilentArgs" => _package.SilentArgs,
                    "UninstallCmd" => _package.UninstallCmd,
                    "ProdCode" => _package.ProdCode,
                    _ => string.Empty
                };

                // If they don't match, they have edited the form - NOT good!
                if (!string.Equals(currentValue, originalValue, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // If we get through everything without a mismatch, the form is "clean"
            return false;
        }

        // Compare the original and current metadata values.  If a value changed that cannot be safely updated, the MSI has been modified.
        private bool IsMetadataAltered()
        {
            if (_msiProperties == null) return false;
            // Only InlineUIContainers inside top-level paragraphs are checked, so rows nested
            // deeper are never compared.
            return RtbMetadata.Document.Blocks.OfType<Paragraph>().Any(p => 
                p.Inlines.OfType<InlineUIContainer>().Any(c => {
                    if (c.Child is not Grid g) return false;
                    // The Grid's Tag holds the value the row started with, so a null Tag counts as
                    // an empty original.
                    var oldV = g.Tag?.ToString() ?? "";
                    // The value column is the TextBlock in grid column 1; a row without one
                    // compares as empty text.
                    var newV = g.Children.OfType<TextBlock>().FirstOrDefault(t => Grid.GetColumn(t) == 1)?.Text ?? "";
                    // A row counts as altered only when the values differ exactly, including case,
                    // and the hash service reports the change cannot be applied safely; with no
                    // MSI path nothing counts.
                    return _msiPath != null && 
                        !_hashService.IsMsiPropertiesSafelyUpdatable(_msiPath, oldV, newV) &&
                        !oldV.Equals(newV, StringComparison.Ordinal); 
                })
            );
        }

        // Load the package file into the wizard.
        private void LoadPackageToWizard(string pkgFile, string basePath)
        {
            _basePkgPath = basePath;
            _pkgPath = pkgFile;
            _isNew = false;
            _package = _manager.ImportPackage(pkgFile);
            // Both steps assign _package, so a null from either step reaches the check below.
            _package = ResolveMsiForImport(_package, basePath);

            // Stop if _package cannot load
            if (_package == null)
            {
                Dialogs.CustomErrorDialog.Show("Failed to Load",
                    "Could not load the package configuration file.  Check file path and rights",
                    Dialogs.CustomErrorDialog.DialogType.OK);
                return;
            }

            // Just in case - ensure the Extra Fields dictionary exists
            if (_package.ExtraFields == null)
                _package.ExtraFields = new Dictionary<string, string>();

            // This runs before the product code is filled in below, so what it caches still has a
            // missing ProdCode.
            CachePackageData();

            // A blank ProdCode is taken from the package file, so the form shows a code that was
            // not saved in the definition.
            if (string.IsNullOrEmpty(_package.ProdCode))
                _package.ProdCode = _manager.GetPackageProdCode(pkgFile);

            ShowMetaForm();
            LoadPackage();
        }
    }
}
