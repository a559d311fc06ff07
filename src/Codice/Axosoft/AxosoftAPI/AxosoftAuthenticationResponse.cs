/*
 * Token endpoint reply mapped from snake_case JSON; a non-empty Error marks the request as
 * rejected even when the HTTP call succeeded.
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class AxosoftAuthenticationResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken;

        [JsonProperty("token_type")]
        public string TokenType;

        [JsonProperty("error")]
        public string Error;

        [JsonProperty("error_description")]
        public string ErrorDescr;
    }
}
