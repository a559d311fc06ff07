using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// The entries of a diff view that came in through one merge link, grouped by what the merge
    /// did to them. Link, RepSpec and BranchName say where the merge came from.
    /// </summary>
    public class MergedDifferenceSet
    {
        public LinkRealizationInfo Link;
        public RepositorySpec RepSpec;
        public string BranchName;

        public List<DiffViewEntry> MergeAdded = new List<DiffViewEntry>();
        public List<DiffViewEntry> MergeChanged = new List<DiffViewEntry>();
        public List<DiffViewEntry> Merged = new List<DiffViewEntry>();
        public List<DiffViewEntry> MergeMoved = new List<DiffViewEntry>();
        public List<DiffViewEntry> MergeDeleted = new List<DiffViewEntry>();
    }
}
