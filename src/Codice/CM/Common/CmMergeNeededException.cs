using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised when a checkin cannot go on because the branch moved ahead; the two
    /// arguments tell the changesets (or items) that diverged.
    /// </summary>
    [Serializable]
    public class CmMergeNeededException : CmException
    {
        public CmMergeNeededException(string item1, string item2)
            : base("MERGE_NEEDED", item1, item2)
        {
        }

        public CmMergeNeededException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
