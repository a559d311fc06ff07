/*
 * Two in-place post-processors for lists of RepObjectInfo: one shifts every timestamp by a fixed
 * span, the other truncates comments to a maximum length, and a zero setting makes either one do
 * nothing.
 */
using System;
using System.Collections;

using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    internal class TimestampAdjuster
    {
        internal TimestampAdjuster(TimeSpan span)
        {
            mTimespan = span;
        }

        internal void Adjust(IList objects)
        {
            if (mTimespan == TimeSpan.Zero)
                return;

            // The foreach cast requires every element to be a RepObjectInfo and throws otherwise.
            foreach (RepObjectInfo repObject in objects)
                repObject.UtcTimeStamp = repObject.UtcTimeStamp.Add(mTimespan);
        }

        TimeSpan mTimespan;
    }

    internal class CommentAdjuster
    {
        internal CommentAdjuster(int maxCommentLength)
        {
            mMaxCommentLength = maxCommentLength;
        }

        internal void Adjust(IList objects)
        {
            if (mMaxCommentLength == 0)
                return;

            foreach (RepObjectInfo repObject in objects)
            {
                // Example: with a limit of 5, "replicated" becomes "repli"; comments at or under
                // the limit stay untouched.
                if (repObject.Comment.Length <= mMaxCommentLength)
                    continue;

                repObject.Comment = repObject.Comment.Substring(0, mMaxCommentLength);
            }
        }

        int mMaxCommentLength;
    }
}
