/*
 * Defines the request body for a merge. Data annotations mark SourceType, Source and Destination
 * as required. The nullable options stay null when the client leaves them out, so a missing flag
 * can be told apart from an explicit false.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Merge a branch, shelve, label or changeset into a destination branch.
    /// </summary>
    public class MergeToRequest
    {
        /// <summary>
        /// None comes first, so it is the default value (0).
        /// </summary>
        public enum EncryptionType
        {
            None,
            Aes128,
            Aes192,
            Aes256
        }

        [Required]
        public MergeToSourceType SourceType { get; set; }
        [Required]
        public string Source { get; set; }
        [Required]
        public string Destination { get; set; }
        public string Comment { get; set; }
        public bool? CreateShelve { get; set; }
        public bool? SkipMergeRulesCheckCreatingShelve { get; set; }
        public bool? EnsureNoDstChanges { get; set; }
        public EncryptionType? Encryption { get; set; }
        public string EncryptionPassword { get; set; }
    }
}
