/*
 * Holds one refactor group and the merge conflicts of its items keyed by item id; the group is
 * fixed at construction and the dictionary starts empty.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.SemanticMerge.MultiFile;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal class MultiFileConflict
    {
        /// <summary>
        /// Filled by MergeConflictsAdapter and read by item id when results are applied.
        /// </summary>
        internal Dictionary<long, MergeConflict> Conflicts;
        internal RefactorGroup RefactorGroup
        {
            get { return mRefactorGroup; }
        }

        internal MultiFileConflict(RefactorGroup refactorGroup)
        {
            mRefactorGroup = refactorGroup;
            Conflicts = new Dictionary<long, MergeConflict>();
        }

        RefactorGroup mRefactorGroup;
    }
}
