/*
 * JSON result that identifies one changeset twice, by numeric id and by Guid, under camelCase
 * keys.
 */
using System;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class PromoteBranchResultModel
    {
        [JsonProperty("headChangesetId")]
        public long HeadChangesetId { get; set; }

        [JsonProperty("headChangesetGuid")]
        public Guid HeadChangesetGuid { get; set; }
    }
}
