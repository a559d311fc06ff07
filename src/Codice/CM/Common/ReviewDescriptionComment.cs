/*
 * Finds and produces code review description comments: Timeline comments whose text
 * TimelineCommentSpec recognizes as a description. TryGetLatest picks the newest such comment, and
 * BuildText puts text into that form.
 */
using System.Collections;

namespace Codice.CM.Common
{
    public static class ReviewDescriptionComment
    {
        /// <summary>
        /// A null list returns false. Ties on UtcTimeStamp keep the earlier comment, because the
        /// comparison is strict. Every element is cast to CodeReviewCommentInfo, so any other type
        /// in the list throws InvalidCastException.
        /// </summary>
        public static bool TryGetLatest(IList comments, out CodeReviewCommentInfo description)
        {
            description = null;

            if (comments == null)
                return false;

            foreach (CodeReviewCommentInfo comment in comments)
            {
                if (!IsDescription(comment))
                    continue;

                if (description == null || comment.UtcTimeStamp > description.UtcTimeStamp)
                    description = comment;
            }

            return description != null;
        }

        /// <summary>
        /// Text already recognized as a description is returned unchanged, not passed to
        /// BuildDescriptionComment again.
        /// </summary>
        public static string BuildText(string description)
        {
            if (TimelineCommentSpec.IsDescription(description))
                return description;

            return TimelineCommentSpec.BuildDescriptionComment(description);
        }

        public static bool IsDescription(CodeReviewCommentInfo comment)
        {
            return comment.Type == CodeReviewCommentType.Timeline &&
                TimelineCommentSpec.IsDescription(comment.Comment);
        }
    }
}
