/*
 * JSON shape of a credential reply. With System.Text.Json, a reply that lacks credential or
 * providerType fails to deserialize.
 */
using System;
using System.Text.Json.Serialization;

namespace Codice.CM.Server.VcsAccess
{
    internal class ConnectionCredentialResponse
    {
        [JsonPropertyName("credential")]
        public required string Credential { get; set; }

        [JsonPropertyName("providerType")]
        public required string ProviderType { get; set; }

        /// <summary>
        /// Null when the reply has no expiry.
        /// </summary>
        [JsonPropertyName("expiresAt")]
        public DateTimeOffset? ExpiresAt { get; set; }
    }
}
