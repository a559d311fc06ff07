/*
 * Response for a checkin: changeset id, branch name, guid, timestamp and repository; BranchName
 * and Repository reject an explicit JSON null through Required.DisallowNull.
 */
using System;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class CheckinResponseModel
    {
        [JsonProperty("changesetId")]
        public long ChangesetId { get; set; }

        [JsonProperty("branchName", Required = Required.DisallowNull)]
        public string BranchName { get; set; }

        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("repository", Required = Required.DisallowNull)]
        public string Repository { get; set; }
    }
}
