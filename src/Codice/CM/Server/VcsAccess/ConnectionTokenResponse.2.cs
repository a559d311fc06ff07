/*
 * Holds the JSON shape of a connection token response, whose camelCase names map onto these
 * properties through System.Text.Json. The URL sits nested under connectionInfo.
 */
using System.Text.Json.Serialization;

namespace Codice.CM.Server.VcsAccess
{
    internal class ConnectionTokenResponse
    {
        [JsonPropertyName("providerType")]
        public string ProviderType { get; set; }

        [JsonPropertyName("encryptedCredential")]
        public string EncryptedCredential { get; set; }

        [JsonPropertyName("connectionInfo")]
        public ConnectionInfoResponse ConnectionInfo { get; set; }
    }

    /// <summary>
    /// Maps the nested connectionInfo object, of which only the url field is read.
    /// </summary>
    internal class ConnectionInfoResponse
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
