using System;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// What a checkin trial is checked against: the changeset the changes were loaded
    /// from, the comment and the merge links still pending.
    /// </summary>
    [Serializable]
    public class TryCheckinSource
    {
        public SerializedPendingMergeLinks pendingMergeLinks =
            new SerializedPendingMergeLinks((Merge.PendingMergeLink[])null);
        public long loadedChangesetId = RepObjectInfo.UNASSIGNED_ID;
        public string comment;
        public bool bCheckChanged;
    }
}
