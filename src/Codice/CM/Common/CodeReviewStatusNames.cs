namespace Codice.CM.Common
{
    /// <summary>
    /// The English name of each review status, as queries and the web API spell it.
    /// </summary>
    public static class CodeReviewStatusNames
    {
        public static string GetName(CodeReviewStatus status)
        {
            switch (status)
            {
                case CodeReviewStatus.UnderReview:
                    return "Under review";
                case CodeReviewStatus.Reviewed:
                    return "Reviewed";
                case CodeReviewStatus.ReworkRequired:
                    return "Rework required";
                case CodeReviewStatus.Pending:
                    return "Pending";
                case CodeReviewStatus.RequestChanges:
                    return "Request changes";
                default:
                    return status.ToString();
            }
        }
    }
}
