/*
 * Request body carrying a changeset id; JsonRequired makes Newtonsoft reject a body without it
 * instead of reading 0.
 */
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class SetCommentAppliedInChangesetModel
    {
        [Required]
        [JsonRequired]
        [JsonProperty("changesetId")]
        public long ChangesetId { get; set; }
    }
}
