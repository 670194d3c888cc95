/*
 * Checks that a settings file written with snake_case keys deserializes into UserSettings with the
 * expected values.
 */
using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace AlveRa.Tests
{
    public class UserSettingsTests
    {
        [Fact]
        public void SettingsFileWithSnakeCaseKeys_ReadsBackAsMainWindowReadsIt()
        {
            string file = Path.Combine(Path.GetTempPath(), $"user_settings_{Guid.NewGuid():N}.json");
            // Inside the raw string the JSON escape \\ stands for one backslash, which gives
            // D:\Musica\AlveRa.
            File.WriteAllText(file, """
                {
                  "download_folder": "D:\\Musica\\AlveRa",
                  "separate_audio_video": false,
                  "organize_by_genre": true,
                  "last_ytdlp_update": "2026-12-01T08:30:00"
                }
                """);
            try
            {
                var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(file));

                Assert.NotNull(settings);
                Assert.Equal(@"D:\Musica\AlveRa", settings!.DownloadFolder);
                Assert.False(settings.SeparateAudioVideo);
                Assert.True(settings.OrganizeByGenre);
                // The timestamp has no offset, so it reads back as the same clock time, and
                // DateTime equality compares only the ticks.
                Assert.Equal(new DateTime(2026, 12, 1, 8, 30, 0), settings.LastYtdlpUpdate);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
