/*
 * Target of a new review, given by object type and spec.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// To be reviewed object
    /// </summary>
    public class CreateCodeReviewObject
    {
        /// <summary>
        /// [Required] serves model validation; [JsonRequired] makes deserialization throw when
        /// "type" or "spec" is absent.
        /// </summary>
        [Required]
        [JsonRequired]
        public CodeReviewTargetTypeEnum Type { get; set; }

        [Required]
        [JsonRequired]
        public string Spec { get; set; }
    }
}
