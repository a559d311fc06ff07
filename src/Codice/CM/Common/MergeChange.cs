/*
 * Records one merge change: the affected item, its change type (which can be reassigned later) and
 * the id of the source revision. The two-argument constructor sets that id to -1.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class MergeChange
    {
        public object Item { get { return mItem; } }
        public long SourceRevisionId { get { return mSourceRevisionId; } }
        public MergeChangeType Type
        {
            get { return mType; }
            set { mType = value; }
        }

        public MergeChange(object item, long srcRevId, MergeChangeType type)
        {
            mItem = item;
            mType = type;
            mSourceRevisionId = srcRevId;
        }

        public MergeChange(object item, MergeChangeType type)
        {
            mItem = item;
            mType = type;
            mSourceRevisionId = -1;
        }

        object mItem;
        long mSourceRevisionId;
        MergeChangeType mType;
    }
}
