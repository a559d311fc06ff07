/*
 * Holds the single string that Json.NET reads from a "response" field.
 */
using Newtonsoft.Json;

namespace WebAdmin.GalviLio.Models.Responses
{
    public class PlasticPermissionResponse
    {
        [JsonProperty("response")]
        public string Response { get; set; }
    }
}
