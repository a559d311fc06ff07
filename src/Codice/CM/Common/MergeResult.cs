using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common
{
    /// <summary>
    /// Outcome of calculating a merge: its status, the ancestors used, the conflicts
    /// and changes to apply, and the virtual ancestors made up on the way.
    /// </summary>
    [Serializable]
    public class MergeResult
    {
        public long[] AncestorCsetIds;
        public MergeResultStatus ResultStatus;
        public MergeTreeResult ResultConflicts;
        public List<VirtualAncestor> VirtualAncestors;
    }
}
