/*
 * Holds the shapes System.Text.Json reads from the ad service reply and from a local downloads
 * counter, with snake_case keys mapped through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace AlveRa
{
    public class AdsApiResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("show_ads")]
        public bool ShowAds { get; set; }

        [JsonPropertyName("user_plan")]
        public string UserPlan { get; set; } = string.Empty;

        /// <summary>
        /// Stays null unless the JSON carries an ad_config object, despite the non-null type.
        /// </summary>
        [JsonPropertyName("ad_config")]
        public AdConfigInfo AdConfig { get; set; } = null!;
    }

    public class AdConfigInfo
    {
        [JsonPropertyName("ad_url")]
        public string AdUrl { get; set; } = string.Empty;

        /// <summary>
        /// These defaults (10 seconds, every 1 download) apply only when the JSON omits the key.
        /// </summary>
        [JsonPropertyName("timer_seconds")]
        public int TimerSeconds { get; set; } = 10;

        [JsonPropertyName("frequency_downloads")]
        public int FrequencyDownloads { get; set; } = 1;
    }

    public class LocalTotalDownloads
    {
        [JsonPropertyName("total_downloads")]
        public int TotalDownloads { get; set; }
    }
}
