/*
 * Form model for the SAML authentication settings. Every field is marked [Required] and labeled
 * through its Display name.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class SamlConfigurationModel
    {
        [Required]
        [Display(Name = "Sign on url")]
        public string SignOnUrl { get; set; }

        [Required]
        [Display(Name = "IdP Metadata")]
        public string IdPMetadata { get; set; }

        [Required]
        [Display(Name = "Issuer")]
        public string Issuer { get; set; }

        /// <summary>
        /// Separately from the [Required] check, the C# required modifier forces any object
        /// initializer that creates this model in code to set this value.
        /// </summary>
        [Required]
        [Display(Name = "Absolute session validity in days")]
        public required int AbsoluteSessionValidityInDays { get; set; }

        [Required]
        [Display(Name = "Graph api tenant Id")]
        public string GraphApiTenantId { get; set; }

        [Required]
        [Display(Name = "Graph api client Id")]
        public string GraphApiClientId { get; set; }

        [Required]
        [Display(Name = "Graph api client secret")]
        public string GraphApiClientSecret { get; set; }
    }
}
