using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// What a diff between two changesets returns: the differences, and the merges between them
    /// when extended merge info was asked for (null otherwise).
    /// </summary>
    [Serializable]
    public class DiffResult
    {
        public List<Difference> Diffs;
        public RevisionMerge[] MergeChanges;
    }
}
