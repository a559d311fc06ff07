/*
 * Wraps a single TriggerInfo or an error; Trigger stays null when the key is absent.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationSingleTriggerResponse
    {
        [JsonProperty("trigger")]
        public TriggerInfo Trigger { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
