/*
 * Defines the data shape of a QA snapshot that System.Text.Json reads and writes. A snapshot holds
 * the file name, path and arguments it was taken for. It also holds lists of files, folders,
 * shortcuts, registry values, environment variables, services, certificates and excluded paths.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SwiftPack
{
    /// <summary>One QA snapshot.</summary>
    public class QaSnapshot
    {
        public string SnapVersion { get; set; } = "1.0";
        public string FileName   { get; set; } = "";
        public string FilePath   { get; set; } = "";
        public string Arguments  { get; set; } = "";
        /// <summary>
        /// Stamped with local time, without an offset, when the object is constructed.
        /// Deserializing replaces it with the stored value when the JSON contains one.
        /// </summary>
        public string CaptureTime { get; set; } = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        /// <summary>
        /// Each list starts empty, so a new snapshot serializes empty arrays rather than null.
        /// </summary>
        [JsonPropertyName("Files")]        public List<string>      Files        { get; set; } = new();
        [JsonPropertyName("Folders")]      public List<string>      Folders      { get; set; } = new();
        [JsonPropertyName("Shortcuts")]    public List<string>      Shortcuts    { get; set; } = new();
        [JsonPropertyName("Registry")]     public List<QaRegEntry>  Registry     { get; set; } = new();
        [JsonPropertyName("EnvVars")]      public List<QaEnvVar>    EnvVars      { get; set; } = new();
        [JsonPropertyName("Services")]     public List<QaService>   Services     { get; set; } = new();
        [JsonPropertyName("Certificates")] public List<string>      Certificates { get; set; } = new();
        [JsonPropertyName("ExcludedPaths")] public List<string>     ExcludedPaths{ get; set; } = new();
    }

    public class QaRegEntry
    {
        public string Key   { get; set; } = "";
        public string Value { get; set; } = "";
        public string Data  { get; set; } = "";
        /// <summary>
        /// New entries default to the REG_SZ type when no type is set.
        /// </summary>
        public string Type  { get; set; } = "REG_SZ";
    }

    public class QaEnvVar
    {
        public string Name  { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public class QaService
    {
        public string Name        { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Binary      { get; set; } = "";
        public string StartType   { get; set; } = "";
    }
}
