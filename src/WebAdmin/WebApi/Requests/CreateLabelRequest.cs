/*
 * JSON body for creating a label. Name and changeset are required, changeset must be non-negative,
 * and the comment and the xlink flag are optional.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Requests
{
    public class CreateLabelRequest
    {
        [Required]
        [JsonProperty("name")]
        public string Name { get; set; }
        [Required]
        [Range(0, int.MaxValue)]
        [JsonProperty("changeset")]
        public int Changeset { get; set; }
        [JsonProperty("comment")]
        public string Comment { get; set; }
        [JsonProperty("applyLabelToXLinkRepositories")]
        public bool? ApplyLabelToXLinkRepositories { get; set; }
    }
}
