/*
 * Holds three group names bound from the JSON keys readOnly, readWrite and admin, each required
 * and at most 255 characters. The property for readOnly is spelled Readonly.
 */
namespace WebAdmin.GalviLio.Models.Requests
{
    public class GroupNameInfo
    {
        [Newtonsoft.Json.JsonProperty("readOnly")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(255)]
        public string Readonly { get; set; }

        [Newtonsoft.Json.JsonProperty("readWrite")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(255)]
        public string ReadWrite { get; set; }

        [Newtonsoft.Json.JsonProperty("admin")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(255)]
        public string Admin { get; set; }
    }
}
