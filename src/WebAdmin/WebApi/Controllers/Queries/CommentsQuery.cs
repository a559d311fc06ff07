namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Review states as the REST models report them; the values are those the server stores as a
    /// review's status id.
    /// </summary>
    public static class CommentsQuery
    {
        public enum CodeReviewStatuses
        {
            UnderReview = 0,
            Reviewed = 1,
            ReworkRequired = 2
        }
    }
}
