/*
 * Carries the repository and changeset ids found for a collab commit. When the lookup fails, only
 * Error is set and the ids stay 0.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class ChangesetFromCollabCommitResponse
    {
        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        public uint RepId { set; get; }
        public uint RepModuleId { set; get; }
        public long ChangesetId { set; get; }
        public long BranchId { set; get; }
    }
}
