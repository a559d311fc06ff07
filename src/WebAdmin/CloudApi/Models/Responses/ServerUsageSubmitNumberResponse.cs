/*
 * Carries a submit number and a high-water mark, both long, each read as 0 when absent.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class ServerUsageSubmitNumberResponse
    {
        [JsonProperty("submitNumber")]
        public long SubmitNumber { get; set; }

        [JsonProperty("highWaterMark")]
        public long HighWaterMark { get; set; }
    }
}
