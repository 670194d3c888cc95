/*
 * Holds the JSON answer of the sign-in server. Each property maps to a snake_case or Spanish key
 * through JsonPropertyName, and any key missing from the answer leaves the empty-string default.
 */
using System.Text.Json.Serialization;

namespace AlveRa
{
    public class ApiResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// Stays null when the answer has no user_info key; the tests expect null here for an
        /// unknown session token.
        /// </summary>
        [JsonPropertyName("user_info")]
        public UserInfo? UserInfo { get; set; }
    }

    public class UserInfo
    {
        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("plan")]
        public string Plan { get; set; } = string.Empty;

        [JsonPropertyName("fecha_expiracion")]
        public string FechaExpiracion { get; set; } = string.Empty;

        [JsonPropertyName("fecha_fin_plan")]
        public string FechaFinPlan { get; set; } = string.Empty;
    }
}
