/*
 * Defines two data shapes for launcher releases. One is a release record set once through
 * init-only properties, defaulting to version 0.0.0 and empty strings. The other is a mutable
 * history entry whose properties bind to snake_case JSON keys.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace QuataTo.Services
{
    public class LauncherReleaseInfo
    {
        /// <summary>
        /// Non-null default, so reading an unset record needs no null check on Version.
        /// </summary>
        public System.Version Version { get; init; } = new(0, 0, 0);
        public string Url { get; init; } = "";
        public string Sha256 { get; init; } = "";
        public bool Required { get; init; }
        public string Notes { get; init; } = "";
        public string VirusTotalUrl { get; init; } = "";
    }

    public class LauncherHistoryEntry
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("released_at")]
        public long ReleasedAt { get; set; }

        [JsonPropertyName("required")]
        public bool Required { get; set; }

        [JsonPropertyName("current")]
        public bool Current { get; set; }

        [JsonPropertyName("notes")]
        public string Notes { get; set; } = "";
    }
}
