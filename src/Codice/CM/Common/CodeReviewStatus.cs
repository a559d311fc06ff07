namespace Codice.CM.Common
{
    /// <summary>
    /// Members take implicit values 0, 1 and 2, so reordering them changes their numbers.
    /// </summary>
    public enum CodeReviewStatus : byte
    {
        UnderReview,
        Reviewed,
        ReworkRequired,
        // A reviewer's own states, after the review's: not reviewed yet, and changes asked.
        Pending,
        RequestChanges,
    }
}
