/*
 * Lists an organization's triggers using the shared TriggerInfo model, with an error slot.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationTriggersResponse
    {
        [JsonProperty("triggers")]
        public List<TriggerInfo> Triggers { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
