/*
 * Request body for creating a code review, with required object, title and status and an optional
 * assignee. Status is written as its enum name through StringEnumConverter, and JsonRequired makes
 * Newtonsoft reject bodies missing any of the three.
 */
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    public class CreateCodeReviewModel
    {
        [Required]
        [JsonRequired]
        [JsonProperty("object")]
        public CreateCodeReviewObject Object { get; set; }

        [Required]
        [JsonRequired]
        [JsonProperty("title")]
        public string Title { get; set; }

        [Required]
        [JsonRequired]
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("status")]
        public CodeReviewModel.StatusEnum Status { get; set; }

        [JsonProperty("assignee")]
        public string Assignee { get; set; }
    }
}
