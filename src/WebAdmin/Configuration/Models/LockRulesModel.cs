/*
 * Describes the lock rules page: one global rule set, the rule set of each repository, and the
 * repository names that can be chosen.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace WebAdmin.Configuration.Models
{
    public class LockRulesModel
    {
        public RepositoryLockRuleModel GlobalRules { get; set; }
        public List<RepositoryLockRuleModel> RepositoryRules { get; set; }
        public List<string> AvailableRepositories { get; set; }
    }

    public class RepositoryLockRuleModel
    {
        [Required]
        [Display(Name = "Repository name")]
        public string RepositoryName { get; set; }

        [Display(Name = "Rules")]
        public string Rules { get; set; }

        /// <summary>
        /// Deleted rows stay in the list with this flag set, and every initializer must set it.
        /// </summary>
        public required bool IsDeleted { get; set; }
    }
}
