using System;

using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
    /// <summary>
    /// What a merge is asked to do: the changesets it joins (source, destination and
    /// the ancestor when known), the branch that gets the result, the options, the
    /// conflicts already solved, the workspace changes and the cloaked rules.
    /// </summary>
    [Serializable]
    public class MergeSource
    {
        public long ancestorCsetId = RepObjectInfo.UNASSIGNED_ID;
        public long srcCsetId = RepObjectInfo.UNASSIGNED_ID;
        public long dstCsetId = RepObjectInfo.UNASSIGNED_ID;
        public long dstBrId = RepObjectInfo.UNASSIGNED_ID;
        public MergeOptions mergeOptions;
        public RepositoryInfo repInfo;
        public SerializedPendingMergeLinks pendingMergeLinks;
        public MergeConflictArray PreviousSolvedConflicts;
        public ChangedNode wkChanges;
        public MergeCloakedInfo CloakedInfo;
    }
}
