/*
 * Form model for editing a mergebot's name, description, running state and configuration fields of
 * any type. DisplayName is required and is also checked by BotName.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.DevOps.Models
{
    public class MergebotConfigModel
    {
        [Required]
        [BotName]
        [Display(Name = "Name (*)")]
        public string DisplayName { get; set; }

        [Display(Name = "Description")]
        public string Description { get; set; }

        public List<object> ConfigurationFields { get; set; }

        [Required]
        public bool IsRunning { get; set; }
    }
}
