/*
 * Exception for a revision found at two paths of one tree. It passes the key
 * "REVISION_LOADED_TWICE_ON_TREE" with the revision id, changeset id and both paths to
 * CmException, and keeps each one for its property.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    [Serializable]
    public class CmRevisionLoadedTwiceOnTreeException : CmException
    {
        /// <summary>
        /// Unlike the item exception, the ids stay long values, so RevId and ChangesetId return
        /// numbers rather than text.
        /// </summary>
        public CmRevisionLoadedTwiceOnTreeException(
            long revId, long changesetId, string pathInConflict1, string pathInConflict2)
            : base("REVISION_LOADED_TWICE_ON_TREE",
                revId, changesetId, pathInConflict1, pathInConflict2)
        {
            mRevId = revId;
            mChangesetId = changesetId;
            mPathInConflict1 = pathInConflict1;
            mPathInConflict2 = pathInConflict2;
        }

        public CmRevisionLoadedTwiceOnTreeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public long RevId { get { return mRevId; } }
        public long ChangesetId { get { return mChangesetId; } }
        public string PathInConflict1 { get { return mPathInConflict1; } }
        public string PathInConflict2 { get { return mPathInConflict2; } }

        readonly long mRevId;
        readonly long mChangesetId;
        readonly string mPathInConflict1;
        readonly string mPathInConflict2;
    }
}
