using System.Collections.Generic;

namespace Codice.Foreign
{
    /// <summary>
    /// Answers, for a foreign (git) repository being synchronized, which reference a commit was
    /// reached from, and which branch heads the synchronization has to move.
    /// </summary>
    public interface ICommitReferenceResolver
    {
        /// <summary>
        /// The full name of the reference (e.g. refs/heads/main) the revision belongs to.
        /// </summary>
        string GetReferenceName(string revision);

        /// <summary>
        /// The branch references whose heads changed; an empty list, never null, when none did.
        /// </summary>
        IList<ForeignReference> GetHeadsToUpdate();
    }
}
