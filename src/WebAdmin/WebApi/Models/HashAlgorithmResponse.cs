/*
 * Response body with one hash algorithm, written to JSON through its own converter.
 */
using Newtonsoft.Json;

using Codice.Utils;

namespace WebAdmin.WebApi.Models
{
    public record HashAlgorithmResponse(
        [JsonConverter(typeof(HashAlgorithmTypeJsonConverter))]
        HashAlgorithmType HashAlgorithm
    );
}
