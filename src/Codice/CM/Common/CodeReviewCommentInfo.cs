using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A comment in a code review: where it is placed (revision and location), its
    /// kind, the comment it answers, the changeset it was made on and the one that
    /// applied it, and when it was last modified.
    /// </summary>
    [Serializable]
    public class CodeReviewCommentInfo : ReviewCommentInfo
    {
        public CodeReviewCommentType Type;
        public long ParentCommentId = UNASSIGNED_ID;
        public long ChangesetId = UNASSIGNED_ID;
        public long AppliedInChangesetId = UNASSIGNED_ID;
        public DateTime UtcModifiedTimeStamp;
    }
}
