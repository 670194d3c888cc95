/*
 * Sends sign-in, status and sign-up requests as URL-encoded form posts to endpoints under one base
 * address, and turns each JSON reply into an ApiResponse. The three public methods only build
 * their field lists. PostFormAsync, which all of them share, does the post and the parsing over a
 * single static HttpClient. It turns every exception into an error response instead of throwing.
 * UserSettings is a separate JSON-mapped record of download preferences.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlveRa
{
    /// <summary>
    /// Each property maps to a snake_case JSON key, and the initializers give the values kept when
    /// a key is absent; LastYtdlpUpdate starts at DateTime.MinValue.
    /// </summary>
    public class UserSettings
    {
        [System.Text.Json.Serialization.JsonPropertyName("download_folder")]
        public string DownloadFolder { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("separate_audio_video")]
        public bool SeparateAudioVideo { get; set; } = true;

        [System.Text.Json.Serialization.JsonPropertyName("organize_by_genre")]
        public bool OrganizeByGenre { get; set; } = false;

        [System.Text.Json.Serialization.JsonPropertyName("last_ytdlp_update")]
        public DateTime LastYtdlpUpdate { get; set; } = DateTime.MinValue;
    }

    public class ApiService
    {
        /// <summary>
        /// One client is shared by every instance and call, so connections are reused rather than
        /// opened per request.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        // ALVERA_API_URL, when set, points the program at another sign-in server (with its final "/").
        private static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("ALVERA_API_URL") ?? "https://services.downloader.example/";
        private static readonly string LoginApiUrl = ApiBaseUrl + "login.php";
        private static readonly string StatusApiUrl = ApiBaseUrl + "status.php";
        private static readonly string RegisterApiUrl = ApiBaseUrl + "register.php";

        public Task<ApiResponse> LoginAsync(string email, string password)
        {
            var postData = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("email", email),
                new KeyValuePair<string, string>("password", password)
            };
            return PostFormAsync(LoginApiUrl, postData);
        }

        public Task<ApiResponse> CheckStatusAsync(string token)
        {
            var postData = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("token", token)
            };
            return PostFormAsync(StatusApiUrl, postData);
        }

        public Task<ApiResponse> RegisterAsync(string nombre, string email, string password)
        {
            var postData = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("nombre", nombre),
                new KeyValuePair<string, string>("email", email),
                new KeyValuePair<string, string>("password", password)
            };
            return PostFormAsync(RegisterApiUrl, postData);
        }

        /// <summary>
        /// The HTTP status code is never checked, so an error page's body is parsed like any other.
        /// A body of JSON null gives the "Error al procesar respuesta." fallback. An empty or
        /// non-JSON body throws inside the try and becomes an "Error de conexión:" response
        /// carrying the exception text.
        /// </summary>
        private static async Task<ApiResponse> PostFormAsync(string url, List<KeyValuePair<string, string>> postData)
        {
            try
            {
                var content = new FormUrlEncodedContent(postData);
                var response = await client.PostAsync(url, content);
                string json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<ApiResponse>(json) ?? new ApiResponse { Status = "error", Message = "Error al procesar respuesta." };
            }
            catch (Exception ex)
            {
                return new ApiResponse { Status = "error", Message = "Error de conexión: " + ex.Message };
            }
        }
    }
}
