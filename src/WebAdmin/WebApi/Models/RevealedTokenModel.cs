/*
 * JSON model carrying a single token string under the token key.
 */
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class RevealedTokenModel
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
