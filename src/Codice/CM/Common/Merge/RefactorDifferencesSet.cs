using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// The entries of a diff view that belong to one refactor, grouped by kind of change.
    /// </summary>
    public class RefactorDifferencesSet
    {
        public List<DiffViewEntry> Merged = new List<DiffViewEntry>();
        public List<DiffViewEntry> Changed = new List<DiffViewEntry>();
        public List<DiffViewEntry> Added = new List<DiffViewEntry>();
        public List<DiffViewEntry> Moved = new List<DiffViewEntry>();
        public List<DiffViewEntry> Deleted = new List<DiffViewEntry>();
    }
}
