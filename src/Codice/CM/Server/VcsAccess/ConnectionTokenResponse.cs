/*
 * JSON shape of a connection token reply: the provider type, the encrypted credential and the
 * nested connection info, each null when absent.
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
}
