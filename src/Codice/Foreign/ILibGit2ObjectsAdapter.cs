using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    /// <summary>
    /// The few object database reads the foreign synchronization makes, so that they can be
    /// served by something other than a LibGit2Sharp object database.
    /// </summary>
    public interface ILibGit2ObjectsAdapter
    {
        IEnumerable<ObjectId> GetCommitParentIds(GitObject commit);

        GitObject Lookup(ObjectId id, GitObjectType type);
    }
}
