/*
 * Form model for the administration console password and the server administrator setting.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class SecurityConfigurationModel
    {
        [Display(Name = "Administration console password")]
        [Required]
        public string Password { get; set; }
        [Display(Name = "Plastic SCM server admin")]
        public string ServerAdmin { get; set; }

        /// <summary>
        /// Uses an exact, case-sensitive match against "ALL_USERS", so null or any other spelling
        /// gives false.
        /// </summary>
        public bool IsAllUsersAdmin()
        {
            return ServerAdmin == "ALL_USERS";
        }
    }
}
