/*
 * Form model for a plug's settings: a required name also checked by BotName, an API key, an
 * auto-start flag and configuration fields of any type.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.DevOps.Models
{
    public class PlugConfigModel
    {
        [Required]
        [BotName]
        [Display(Name = "Give it a name (*)")]
        public string DisplayName { get; set; }

        [Display(Name = "API key (*)")]
        public string ApiKey { get; set; }

        [Required]
        [Display(Name = "Start automatically")]
        public bool StartAutomatically { get; set; }

        public List<object> ConfigurationFields { get; set; }
    }
}
