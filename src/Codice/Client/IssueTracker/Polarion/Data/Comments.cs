/*
 * Json.NET data shapes for a comment list: a "data" array whose entries carry a type and
 * attributes holding a resolved flag, a title, and a text with its own type and value.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.Client.IssueTracker.Polarion.Data
{
    class Comments
    {
        [JsonProperty("data")]
        public List<CommentsData> Data { get; set; }
    }

    class CommentsData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("attributes")]
        public CommentsAttributes Attributes { get; set; }
    }

    class CommentsAttributes
    {
        /// <summary>
        /// Defaults to false when the JSON omits "resolved".
        /// </summary>
        [JsonProperty("resolved")]
        public bool Resolved { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("text")]
        public CommentsText Text { get; set; }
    }

    class CommentsText
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
