/*
 * Maps a numeric code review status to its display label: -1, 0, 1 and 2 give Deleted, Under
 * review, Reviewed and Rework required.
 */
namespace Codice.CM.Server.Devops
{
    internal static class TranslateCodeReviewStatus
    {
        private const int DELETED_STATUS_ID = -1;
        private const int UNDER_REVIEW_STATUS_ID = 0;
        private const int REVIEWED_STATUS_ID = 1;
        private const int REWORK_REQUIRED_STATUS_ID = 2;

        private const string DELETED_STATUS = "Deleted";
        private const string UNDER_REVIEW_STATUS = "Under review";
        private const string REVIEWED_STATUS = "Reviewed";
        private const string REWORK_REQUIRED_STATUS = "Rework required";

        internal static string Translate(int reviewStatus)
        {
            if (reviewStatus == DELETED_STATUS_ID)
                return DELETED_STATUS;

            if (reviewStatus == UNDER_REVIEW_STATUS_ID)
                return UNDER_REVIEW_STATUS;

            if (reviewStatus == REVIEWED_STATUS_ID)
                return REVIEWED_STATUS;

            if (reviewStatus == REWORK_REQUIRED_STATUS_ID)
                return REWORK_REQUIRED_STATUS;

            // Any other value, such as 3 or -2, gives Unknown rather than an error.
            return "Unknown";
        }
    }
}
