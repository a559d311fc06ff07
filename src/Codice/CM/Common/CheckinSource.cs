using System;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// What a checkin is based on: the changeset the changes were loaded from, the
    /// comment, the time, the merge links still pending and, when the caller fixes
    /// them, the id and GUID of the new changeset.
    /// </summary>
    [Serializable]
    public class CheckinSource
    {
        public SerializedPendingMergeLinks pendingMergeLinks =
            new SerializedPendingMergeLinks((Merge.PendingMergeLink[])null);
        public string comment;
        public ulong utcTimeTicks;
        public long parentCset = RepObjectInfo.UNASSIGNED_ID;
        public long newCsetId = RepObjectInfo.UNASSIGNED_ID;
        public Guid newCsetGuid = Guid.Empty;
    }
}
