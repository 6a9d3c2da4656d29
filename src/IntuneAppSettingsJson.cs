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
        /// Converts a "MM-dd-yyyy h:mm:ss AM/PM" date + time string pair into the
        /// "yyyy-MM-ddTHH:mm:ssZ" UTC format expected by the Graph API.
        /// Returns "" on any parse failure so the caller can fall back to the entry value.
        /// </summary>
        public static string DetectionFileDateUtc(string? method, string? dateStr, string? timeStr)
        {
            try
            {
                // Only detection methods starting with "Date" get a UTC timestamp; every other
                // file method writes "" under this key.
                if (string.IsNullOrWhiteSpace(method) ||
                    !method.StartsWith("Date", StringComparison.OrdinalIgnoreCase)) return "";
                if (string.IsNullOrWhiteSpace(dateStr)) return "";
                // The outer Trim drops the trailing space left when the time is blank, so
                // date-only input still matches an exact format.
                var combined = (dateStr.Trim() + " " + (timeStr ?? "").Trim()).Trim();
                string[] fmts = {
                    "MM/dd/yyyy hh:mm:ss tt", "MM/dd/yyyy h:mm:ss tt",
                    "MM-dd-yyyy hh:mm:ss tt", "MM-dd-yyyy h:mm:ss tt",
                    "MM/dd/yyyy HH:mm:ss",    "MM-dd-yyyy HH:mm:ss",
                    "MM/dd/yyyy",             "MM-dd-yyyy",
                    "yyyy-MM-dd hh:mm:ss tt", "yyyy-MM-dd h:mm:ss tt", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"
                };
                // Exact formats are tried first with invariant culture so month-first input never
                // depends on the machine's locale; current-culture parsing is only a fallback. For
                // example "03-15-2024 2:05:00 PM" matches "MM-dd-yyyy h:mm:ss tt". An empty time
                // leaves just the date, which the date-only formats accept as midnight.
                if (!DateTime.TryParseExact(combined, fmts,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal, out var dt) &&
                    !DateTime.TryParse(combined, System.Globalization.CultureInfo.CurrentCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal, out dt))
                    return "";
                // AssumeLocal makes parsed values local, so this converts local wall-clock time to
                // UTC. On a machine at UTC+2, 15 March 2024 14:05:00 becomes
                // "2024-03-15T12:05:00Z".
                var utc = dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
                return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        /// <summary>Writes the keys as indented JSON, UTF-8 without a byte-order mark, creating the folder.</summary>
        public static void Write(string jsonPath, Dictionary<string, object> data)
        {
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });

            // A UTF-8 encoding without a byte-order mark is used, so the file starts directly
            // with the opening brace.
            Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);
            File.WriteAllText(jsonPath, json, new UTF8Encoding(false));
        }
    }
}
