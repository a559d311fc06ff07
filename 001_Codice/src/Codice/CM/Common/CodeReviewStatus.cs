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
        // The names a reviewer's own status goes by.
        Pending = UnderReview,
        RequestChanges = ReworkRequired,
    }
}
