using Newtonsoft.Json;

namespace Codice.Client.IssueTracker.Polarion.Data
{
    class WorkItemAttributes
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// A text object (type and value), like a comment's text.
        /// </summary>
        [JsonProperty("description")]
        public CommentsText Description { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
