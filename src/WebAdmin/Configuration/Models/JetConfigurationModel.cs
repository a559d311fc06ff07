/*
 * Holds the Jet storage settings: the data path, the blob size limit, the cached tree count and
 * whether organizations are used.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class JetConfigurationModel
    {
        [Display(Name = "Data files base path")]
        [Required]
        public string BasePath { get; set; }

        /// <summary>
        /// The Range upper bound is a double, so validation compares the int as a double.
        /// </summary>
        [Display(Name = "Max size of blob files (GB)")]
        [Range(0, 17000000000.0)]
        public required int BlobMaxSize { get; set; }

        [Display(Name = "Max cached trees")]
        [Range(1, 1000)]
        public int MaxCachedTrees { get; set; }

        public required bool UseOrganizations { get; set; }
    }
}
