namespace Codice.CM.Common
{
    /// <summary>
    /// Kind of a code review comment; stored and sent as one byte.
    /// </summary>
    public enum CodeReviewCommentType : byte
    {
        Comment = 0,
        Change = 1,
        Question = 2,
        Conversation = 3,
        Timeline = 4,
        Script = 5,
        Discarded = 6
    }
}
