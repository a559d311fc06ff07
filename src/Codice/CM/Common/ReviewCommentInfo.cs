/*
 * Locates a comment within review ReviewId, on a revision, by location spec.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ReviewCommentInfo : RepObjectInfo
    {
        public long ReviewId;
        public long RevisionId;
        public string LocationSpec;
    }
}
