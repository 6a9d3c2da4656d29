/*
 * Holds the JSON-mapped settings shapes and two WPF value converters that turn a bound value into
 * Visible or Collapsed. The converters only work one way, since ConvertBack throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Windows.Data;
using System.Windows;

namespace SwiftPack.Views {

    public class SourceValidationConfig {
        public string SourcePath { get; set; }
        /// <summary>
        /// The JSON key is "SVRPath", not the property name, so renaming the property leaves the
        /// serialized form unchanged.
        /// </summary>
        [JsonPropertyName("SVRPath")]
        public string QasnapPath { get; set; }
    }

    public class ExclusionConfig {
        public List<string> FilePaths { get; set; }
        public List<string> FileExtensions { get; set; }
        public List<string> RegistryKeys { get; set; }
        public List<string> ShortcutNames { get; set; }
        public List<string> EnvVars { get; set; }
        public List<string> FolderPaths { get; set; }
        public List<string> Services { get; set; }

        /// <summary>
        /// Shares the "SVRPath" JSON key with SourceValidationConfig.QasnapPath, so both configs
        /// read the same setting.
        /// </summary>
        [JsonPropertyName("SVRPath")]
        public string QAsnapPath { get; set; }
    }

    public class NullToVisibilityConverter : IValueConverter {
        /// <summary>
        /// Any non-null value, including an empty string, shows the element.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => value != null ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    public class EmptyToVisibilityConverter : IValueConverter {
        /// <summary>
        /// Non-string values count as empty, so they collapse the element just as null or "" do.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => !string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }
}
