/*
 * Holds the validated input for creating a branch; only the comment may be omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Requests
{
    public class CreateBranchRequest
    {
        [Required]
        public string Name { get; set; }
        /// <summary>
        /// Validation accepts 0 to int.MaxValue, even though the property is a long.
        /// </summary>
        [Required]
        [Range(0, int.MaxValue)]
        public long Changeset { get; set; }
        public string Comment { get; set; }
    }
}
