/*
 * Request body carrying a new title for a code review, required by validation.
 */
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class UpdateCodeReviewModel
    {
        [Required]
        [JsonProperty("title")]
        public string Title { get; set; }
    }
}
