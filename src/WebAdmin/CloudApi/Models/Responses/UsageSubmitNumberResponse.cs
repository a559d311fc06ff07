/*
 * Carries a single submit number, read as 0 when the key is absent.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class UsageSubmitNumberResponse
    {
        [JsonProperty("submitNumber")]
        public long SubmitNumber { get; set; }
    }
}
