/*
 * Holds the LDAP connection settings edited in the admin UI. Required is checked during model
 * validation and rejects null or empty strings. JsonRequired is checked during JSON
 * deserialization and rejects a payload that leaves the property out. Some properties carry only
 * one of the two, so the checks differ per field.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

using Codice.CM.SEIDInfo;

namespace WebAdmin.Configuration.Models
{
    public class LdapConfigurationModel
    {
        [Required]
        [JsonRequired]
        [Display(Name = "Server name")]
        public string Server { get; set; }

        /// <summary>
        /// Required adds little to a non-nullable int. The Range of 1 through 65535 is what rejects
        /// 0.
        /// </summary>
        [Required]
        [JsonRequired]
        [Display(Name = "Port")]
        [Range(1, 65535,
            ErrorMessage = "Invalid port number")]
        public int Port { get; set; }

        /// <summary>
        /// Validated on form binding only. A JSON payload may leave it out and still deserialize.
        /// </summary>
        [Required]
        [Display(Name = "Domain")]
        public string Domain { get; set; }

        [JsonRequired]
        [Display(Name = "Server type")]
        public TypeOfLDAPServer ServerType { get; set; }

        [Required]
        [Display(Name = "User name")]
        public string UserName { get; set; }

        [Required]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Token encryption key")]
        public string TokenEncryptionKey { get; set; }

        [Display(Name = "User display name")]
        public string UserDisplayName { get; set; }

        /// <summary>
        /// Zero is inside the accepted range.
        /// </summary>
        [JsonRequired]
        [Display(Name = "Timeout (seconds)")]
        [Range(0, int.MaxValue,
            ErrorMessage = "Invalid timeout")]
        public int Timeout { get; set; }

        [JsonRequired]
        [Display(Name = "Disable user reload")]
        public bool DisableUserReload { get; set; }

        /// <summary>
        /// It has no Display attribute, so a label rendered for it shows the property name.
        /// </summary>
        [JsonRequired]
        public bool UsePlasticGroups { get; set; }

        [JsonRequired]
        [Display(Name = "Ignore LDAP groups and use only Plastic SCM ones")]
        public bool IgnoreLDAPGroups { get; set; }
    }
}
