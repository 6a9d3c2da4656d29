using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace SwiftPack.Views
{
    /// <summary>
    /// The per-app Intune settings file (IntuneAppName, Detection*, Assignments…) that the Publish
    /// page and the Auto Package page both write: one encoding of the commands, one date format
    /// and one serializer for both.
    /// </summary>
    internal static class IntuneAppSettingsJson
    {
        /// <summary>Install and uninstall commands are stored Base64 (UTF-8); blank stays "".</summary>
        public static string Base64Encode(string? text)
            => string.IsNullOrEmpty(text) ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// A date rule's date and time as "yyyy-MM-ddTHH:mm:ssZ" UTC; "" for a method that does not
        /// start with "Date", a blank date or text that does not parse. Month-first and ISO dates
        /// are read culture-free, anything else with the current culture.
        /// </summary>
        public static string DetectionFileDateUtc(string? method, string? date, string? time)
        {
            if (method is null || !method.StartsWith("Date", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(date)) return "";
            var combined = (date.Trim() + " " + (time ?? "").Trim()).Trim();
            string[] formats = {
                "MM/dd/yyyy hh:mm:ss tt", "MM/dd/yyyy h:mm:ss tt", "MM-dd-yyyy hh:mm:ss tt", "MM-dd-yyyy h:mm:ss tt",
                "MM/dd/yyyy HH:mm:ss", "MM-dd-yyyy HH:mm:ss", "MM/dd/yyyy", "MM-dd-yyyy",
                "yyyy-MM-dd hh:mm:ss tt", "yyyy-MM-dd h:mm:ss tt", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"
            };
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var local = System.Globalization.DateTimeStyles.AssumeLocal;
            if (!DateTime.TryParseExact(combined, formats, inv, local, out var dt) &&
                !DateTime.TryParse(combined, System.Globalization.CultureInfo.CurrentCulture, local, out dt))
                return "";
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", inv);
        }

        /// <summary>Writes the keys as indented JSON, UTF-8 without a byte-order mark, creating the folder.</summary>
        public static void Write(string jsonPath, Dictionary<string, object> data)
        {
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);
            File.WriteAllText(jsonPath, json, new UTF8Encoding(false));
        }
    }
}
