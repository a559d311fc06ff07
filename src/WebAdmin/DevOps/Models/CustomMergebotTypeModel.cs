/*
 * Form model for defining a custom mergebot type. The three Required fields match the labels
 * marked (*), and DisplayName is also checked by BotName.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.DevOps.Models
{
    public class CustomMergebotTypeModel
    {
        /// <summary>
        /// Name has no validation attributes, unlike DisplayName.
        /// </summary>
        public string Name { get; set; }

        [Required]
        [BotName]
        [Display(Name = "Give it a name (*)")]
        public string DisplayName { get; set; }

        [Display(Name = "Enter a description")]
        public string Description { get; set; }

        [Required]
        [Display(Name = "Specify a command line to start it (*)")]
        public string CommandLine { get; set; }

        [Required]
        [Display(Name = "Specify a config template file (*)")]
        public string TemplateFile { get; set; }
    }
}
