using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// Outcome of a merge made on the server: the merge calculated, the changeset it
    /// created and the changesets created in the repositories of writable xlinks.
    /// </summary>
    [Serializable]
    public class MergeToResult
    {
        /// <summary>
        /// A changeset created in an xlinked repository while merging.
        /// </summary>
        [Serializable]
        public class XlinkChangeset
        {
            public string RepositoryName;
            public int ChangesetId;
        }

        public MergeResult MergeResult;
        public long CreatedChangesetId = RepObjectInfo.UNASSIGNED_ID;
        public List<XlinkChangeset> CreatedChangetIdsForXlinks;
    }
}
