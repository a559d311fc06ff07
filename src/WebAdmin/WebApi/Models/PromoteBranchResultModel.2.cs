/*
 * Returns the result of promoting a branch as JSON: the head changeset's numeric id and its Guid.
 */
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class PromoteBranchResultModel
    {
        [JsonProperty("headChangesetId")]
        public long HeadChangesetId { get; set; }

        [JsonProperty("headChangesetGuid")]
        public System.Guid HeadChangesetGuid { get; set; }
    }
}
