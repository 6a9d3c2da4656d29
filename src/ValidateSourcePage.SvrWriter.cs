using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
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
            // format. The shape is the capture's QaSnapshot, which LoadSnapItems reads, plus the
            // manual entries and the app info. Services map as LoadSnapItems reads them back:
            // Value is the display name, DataType the binary and Data the start type. Manual files
            // without a SourceOnDisk never appear under ManualFiles, though they still appear
            // under Files. CaptureTime is local time with no offset.
            var payload = new
            {
                SnapVersion = "1.0",
                FileName = Path.GetFileName(TxtSourceFile.Text.Trim()),
                FilePath = TxtSourceFile.Text.Trim(),
                Arguments = "",
                CaptureTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                Files = items.Where(i => i.Category == "File").Select(i => i.DisplayPath).ToList(),
                Folders = items.Where(i => i.Category == "Folder").Select(i => i.DisplayPath).ToList(),
                Shortcuts = items.Where(i => i.Category == "Shortcut").Select(i => i.DisplayPath).ToList(),
                Registry = items.Where(i => i.Category == "Registry")
                          .Select(i => new QaRegEntry { Key = i.DisplayPath, Value = i.Value, Data = i.Data, Type = i.DataType }).ToList(),
                EnvVars = items.Where(i => i.Category == "EnvVar")
                          .Select(i => new QaEnvVar { Name = i.DisplayPath, Value = i.Value }).ToList(),
                Services = items.Where(i => i.Category == "Service")
                          .Select(i => new QaService { Name = i.DisplayPath, DisplayName = i.Value, Binary = i.DataType, StartType = i.Data }).ToList(),
                Certificates = items.Where(i => i.Category == "Certificate")
                          .Select(i => i.DisplayPath).ToList(),
                ExcludedPaths = excluded,
                ManualFiles = items.Where(i => i.Category == "File" && i.IsManual && !string.IsNullOrEmpty(i.SourceOnDisk))
                          .Select(i => new { Dest = i.DisplayPath, Source = i.SourceOnDisk }).ToList(),
                ManualRegistry = items.Where(i => i.Category == "Registry" && i.IsManual)
                          .Select(i => new { Key = i.DisplayPath, i.Value }).ToList(),
                AppName = _packageAppInfo?.Name ?? "",
                AppVendor = _packageAppInfo?.Vendor ?? "",
                AppVersion = _packageAppInfo?.Version ?? ""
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
