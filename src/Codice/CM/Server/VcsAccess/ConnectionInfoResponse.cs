/*
 * JSON shape of a connection's details, holding only its URL.
 */
using System.Text.Json.Serialization;

namespace Codice.CM.Server.VcsAccess
{
    internal class ConnectionInfoResponse
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
