using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using SwiftPack.Helpers;
using SwiftPack.Models;
using System.Security.Cryptography;

namespace SwiftPack.Views
{
    public partial class ValidateSourcePage : Page
    {
        // ── QASNAP writer ──────────────────────────────────────────────────────

        /// <summary>
        /// Writes the scanned items to a .qasnap JSON file.
        /// onlyIncluded = false writes everything and lists unchecked items as excluded.
        /// onlyIncluded = true writes only checked items.
        /// </summary>
        private void WriteQasnap(string path, bool onlyIncluded = false)
        {
            // The values are copied into a list once so that every category filter below reads the
            // same set of items.
            var source = _allItems.Values.ToList();
            var items = onlyIncluded ? source.Where(i => i.IsIncluded).ToList() : source.ToList();
            // Each excluded entry is keyed as "Category|DisplayPath|Value", for example
            // "Registry|HKLM\Software\App|InstallDir". Only that triple is kept for unchecked
            // items. With onlyIncluded true this list is always empty, because unchecked items are
            // dropped outright.
            var excluded = onlyIncluded
                ? new List<string>()
                : source.Where(i => !i.IsIncluded)
                        .Select(i => i.Category + "|" + i.DisplayPath + "|" + i.Value)
                        .ToList();

            // Anonymous-type property names become the JSON keys, so renaming one changes the file
            // format. Services reuse generic item fields: Value is written as Action, DataType as
            // StartType and Data as Account. Manual files without a SourceOnDisk never appear
            // under ManualDependencies, though they still appear under Files. CreatedDate is local
            // time with no offset.
            var payload = new
            {
                Version = "1.0",
                Name = Path.GetFileName(TxtSourceFile.Text.Trim()),
                AbsolutePath = TxtSourceFile.Text.Trim(),
                Description = "",
                CreatedDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                Files = items.Where(i => i.Category == "File").Select(i => i.DisplayPath).ToList(),
                Folders = items.Where(i => i.Category == "Folder").Select(i => i.DisplayPath).ToList(),
                Shortcuts = items.Where(i => i.Category == "Shortcut").Select(i => i.DisplayPath).ToList(),
                RegistryEntries = items.Where(i => i.Category == "Registry")
                          .Select(i => new { i.DisplayPath, i.Value, i.Data, i.DataType }).ToList(),
                EnvVars = items.Where(i => i.Category == "EnvVar")
                          .Select(i => new { Name = i.DisplayPath, i.Value }).ToList(),
                Services = items.Where(i => i.Category == "Service")
                          .Select(i => new { Name = i.DisplayPath, Action = i.Value, StartType = i.DataType, Account = i.Data }).ToList(),
                Certificates = items.Where(i => i.Category == "Certificate")
                          .Select(i => i.DisplayPath).ToList(),
                ExcludedItems = excluded,
                ManualDependencies = items.Where(i => i.Category == "File" && i.IsManual && !string.IsNullOrEmpty(i.SourceOnDisk))
                          .Select(i => new { RelPath = i.DisplayPath, SourcePath = i.SourceOnDisk }).ToList(),
                ManualRegEntries = items.Where(i => i.Category == "Registry" && i.IsManual)
                          .Select(i => new { i.DisplayPath, i.Value, i.Data, i.DataType }).ToList(),
                PackageOp = _packageAppInfo?.op ?? "",
                PackageVersion = _packageAppInfo?.version ?? "",
                PackageLanguage = _packageAppInfo?.lang ?? ""
            };

            // Indented output keeps the snapshot readable by hand. The UTF8Encoding(false) below
            // writes no byte-order mark, so the file starts directly with the JSON text.
            var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(path,
                System.Text.Json.JsonSerializer.Serialize(payload, opts),
                new System.Text.UTF8Encoding(false));
        }
    }
}
