/*
 * Form model for defining a custom plug type; it mirrors the custom mergebot form and adds a Type
 * choice among the PlugType values.
 */
using System.ComponentModel.DataAnnotations;

using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Models
{
    public class CustomPlugTypeModel
    {
        public string Name { get; set; }

        /// <summary>
        /// BotName passes null, so Required is what rejects an empty name, matching
        /// the (*) label.
        /// </summary>
        [Required]
        [Display(Name = "Give it a name (*)")]
        [BotName]
        public string DisplayName { get; set; }

        [Display(Name = "Enter a description")]
        public string Description { get; set; }

        /// <summary>
        /// Type is a non-nullable enum, so it always holds a value and defaults to zero when the
        /// form omits it.
        /// </summary>
        [Required]
        [Display(Name = "Plug Type")]
        public PlugType Type { get; set; }

        [Required]
        [Display(Name = "Specify a command to start it (*)")]
        public string CommandLine { get; set; }

        [Required]
        [Display(Name = "Specify a config template file (*)")]
        public string TemplateFile { get; set; }
    }
}
