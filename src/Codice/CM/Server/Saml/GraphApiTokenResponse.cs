/*
 * Maps the access_token field of an OAuth token response to AccessToken.
 */
using Newtonsoft.Json;

namespace Codice.CM.Server.Saml
{
    public class GraphApiTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }
}
