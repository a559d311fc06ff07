/*
 * API key entry for a user, whose three fields are all required for validation and carry display
 * labels.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Models
{
    public class UserApiKey
    {
        [Required]
        [DisplayName("API Key")]
        public string Key { get; set; }

        [Required]
        [DisplayName("Description")]
        public string Description { get; set; }

        [Required]
        [DisplayName("User")]
        public string User { get; set; }
    }
}
