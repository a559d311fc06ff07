namespace Codice.CM.Common
{
    /// <summary>
    /// What happened to a review comment; its name is handed to the review comment triggers.
    /// </summary>
    public enum CodeReviewCommentAction
    {
        Created,
        Edited,
        Deleted
    }
}
