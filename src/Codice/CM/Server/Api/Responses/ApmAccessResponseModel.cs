/*
 * JSON response body with four strings mapped to camel-case keys; keys missing from the JSON leave
 * their property null when deserialized.
 */
using Newtonsoft.Json;

namespace Codice.CM.Server.Api.Responses
{
    public class ApmAccessResponseModel
    {
        [JsonProperty("endPointUrl")]
        public string EndPointUrl { get; set; }

        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }
    }
}
