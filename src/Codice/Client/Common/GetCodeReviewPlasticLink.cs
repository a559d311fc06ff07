using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class GetCodeReviewPlasticLink
    {
        const string CODE_REVIEWS_SEGMENT = "code-reviews";
        const string MERGE_REQUESTS_SEGMENT = "merge-requests";

        public static string From(
            RepositorySpec repSpec,
            long reviewId,
            bool bShowReviewChangesTab = false,
            bool bIsMergeRequest = false)
        {
            // Only this path segment differs between reviews and merge requests; the rest of the
            // link is the same.
            string reviewRoute = bIsMergeRequest ? MERGE_REQUESTS_SEGMENT : CODE_REVIEWS_SEGMENT;

            return bShowReviewChangesTab
                ? string.Format(
                    "plastic://{0}/repos/{1}/{2}/{3}/reviewchanges",
                    GetServer.FromRepositorySpec(repSpec),
                    HttpUtility.UrlEncode(repSpec.Name),
                    reviewRoute,
                    reviewId.ToString())
                : string.Format(
                    "plastic://{0}/repos/{1}/{2}/{3}",
                    GetServer.FromRepositorySpec(repSpec),
                    HttpUtility.UrlEncode(repSpec.Name),
                    reviewRoute,
                    reviewId.ToString());
        }
    }
}
