using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
    /// <summary>
    /// Outcome of a checkin: the tree of the new changeset, its id, the changesets
    /// created and whether after-checkin triggers are to run.
    /// </summary>
    [Serializable]
    public class CheckInResult
    {
        public TreeNode Tree;
        public bool HasAfterTrigger;
        public long CreatedChangesetId = RepObjectInfo.UNASSIGNED_ID;
        public string CreatedChangesets;
    }
}
