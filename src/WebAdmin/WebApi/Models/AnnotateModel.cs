using System;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// One annotated line of a revision: the zero-based line number and the changeset, branch,
    /// author and revision that last changed it.
    /// </summary>
    public class AnnotateModel
    {
        [JsonProperty("line")]
        public int Line { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("changeset")]
        public long Changeset { get; set; }

        [JsonProperty("branch")]
        public string Branch { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("revisionId")]
        public long RevisionId { get; set; }

        [JsonProperty("parentRevisionId")]
        public long ParentRevisionId { get; set; }
    }
}
