/*
 * Defines the JSON shapes for the plugin update service, a status plus a map from plugin key to
 * version and per-architecture download links, and the local record of installed versions per key
 * that the plugins window reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;

namespace AlveRa
{
    public class PluginItemInfo
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("url_x64")]
        public string UrlX64 { get; set; } = string.Empty;

        [JsonPropertyName("url_x86")]
        public string UrlX86 { get; set; } = string.Empty;

        /// <summary>
        /// Picks by operating system bitness, not process bitness: a 32-bit process on 64-bit
        /// Windows still gets the x64 link. Computed, so never read from or written to JSON.
        /// </summary>
        [JsonIgnore]
        public string DownloadUrl => Environment.Is64BitOperatingSystem ? UrlX64 : UrlX86;

        [JsonPropertyName("updated_at")]
        public string UpdatedAt { get; set; } = string.Empty;
    }

    public class PluginApiResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("data")]
        public Dictionary<string, PluginItemInfo> Data { get; set; } = new Dictionary<string, PluginItemInfo>();
    }

    public class LocalPluginsConfig
    {
        /// <summary>
        /// Keys match those in Data; the versions are compared by plain string equality against the
        /// remote ones.
        /// </summary>
        [JsonPropertyName("installed_versions")]
        public Dictionary<string, string> InstalledVersions { get; set; } = new Dictionary<string, string>();
    }
}
