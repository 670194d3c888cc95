/*
 * One playlist entry for the selection dialog; IsSelected starts true, so every entry is checked
 * until the user clears it.
 */
using System.Text.Json.Serialization;

namespace AlveRa
{
    public class PlaylistItem
    {
        public string Title { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Duration { get; set; } = string.Empty;
        public string ThumbnailUrl { get; set; } = string.Empty;
        public bool IsSelected { get; set; } = true;
    }
}
