/*
 * Public fields holding filter criteria for code reviews: owners, reviewers, statuses, reviewer
 * statuses and a target string.
 */
namespace WebAdmin.WebApi.Models
{
    public class CodeReviewsFilter
    {
        public string[] filterOwner;
        public string[] filterReviewer;
        public CodeReviewStatusEnum[] filterStatus;
        public CodeReviewStatusEnum[] filterReviewerStatus;
        public string filterTargets;
    }
}
