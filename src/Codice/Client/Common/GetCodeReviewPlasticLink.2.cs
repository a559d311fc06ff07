using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class GetCodeReviewPlasticLink
    {
        public static string From(
            RepositorySpec repSpec,
            long reviewId,
            bool bShowReviewChangesTab = false,
            bool bIsMergeRequest = false)
        {
            string segment = bIsMergeRequest ? 
                MERGE_REQUESTS_SEGMENT : CODE_REVIEWS_SEGMENT;

            // The changes tab only adds a trailing segment: review 42 as a merge request ends in
            // /merge-requests/42/reviewchanges rather than /merge-requests/42.
            if (bShowReviewChangesTab)
            {
                return string.Format(
                    "plastic://{0}/repos/{1}/{2}/{3}/reviewchanges",
                    GetServer.FromRepositorySpec(repSpec),
                    HttpUtility.UrlEncode(repSpec.Name),
                    segment,
                    reviewId.ToString());
            }

            return string.Format(
                "plastic://{0}/repos/{1}/{2}/{3}",
                GetServer.FromRepositorySpec(repSpec),
                HttpUtility.UrlEncode(repSpec.Name),
                segment,
                reviewId.ToString());
        }

        const string CODE_REVIEWS_SEGMENT = "code-reviews";
        const string MERGE_REQUESTS_SEGMENT = "merge-requests";
    }
}
