/*
 * DTOs for password login, token login, token refresh and user profile exchanges, each with its
 * JSON names set explicitly.
 */
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class LoginRequest
    {
        /// <summary>
        /// [Required] makes data-annotation model validation reject a request whose value is
        /// missing or an empty string; the password and both token-login members are checked the
        /// same way.
        /// </summary>
        [Required]
        [JsonProperty("user")]
        public string User { get; set; }
        [Required]
        [JsonProperty("password")]
        public string Password { get; set; }
    }

    public class TokenLoginRequest
    {
        [Required]
        [JsonProperty("email")]
        public string Email { get; set; }
        [Required]
        [JsonProperty("authToken")]
        public string AuthToken { get; set; }
    }

    public class RefreshTokenRequest
    {
        /// <summary>
        /// Required.AllowNull makes Json.NET fail deserialization when the key is absent but accept
        /// an explicit null; public fields like this one are serialized just as properties are.
        /// </summary>
        [JsonProperty("refreshToken", Required = Required.AllowNull)]
        public string RefreshToken;
    }

    public class LoginResponse
    {
        [JsonProperty("accessToken", Required = Required.AllowNull)]
        public string AccessToken;

        [JsonProperty("refreshToken", Required = Required.AllowNull)]
        public string RefreshToken;
    }

    public class UserProfileResponse
    {
        [JsonProperty("name", Required = Required.AllowNull)]
        public string Name { get; set; }
    }
}
