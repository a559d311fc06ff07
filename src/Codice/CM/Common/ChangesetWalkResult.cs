/*
 * Plain data holders: a walk result with changeset and merge-link lists, and walk options with ID
 * lists and a flag that defaults to true.
 */
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public class ChangesetWalkResult
    {
        public List<ChangesetInfo> Changesets;
        public List<MergeLink> Merges;
    }

    public class ChangesetWalkOptions
    {
        public List<long> AlreadyMappedCsetIds;
        public List<long> ForcedBranchIds;
        public bool SkipUnlinkedCsets = true;
    }
}
