/*
 * Exposes object lookup and commit parent ids from a LibGit2Sharp object database through the
 * ILibGit2ObjectsAdapter interface.
 */
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    class LigGit2ObjectsAdapter : ILibGit2ObjectsAdapter
    {
        internal LigGit2ObjectsAdapter(
            ObjectDatabase database)
        {
            mDatabase = database;
        }

        public IEnumerable<ObjectId> GetCommitParentIds(GitObject commit)
        {
            // The object must be a Commit. Any other type makes the as-cast yield null, and the
            // property access then throws.
            return (commit as Commit).ParentIds;
        }

        public GitObject Lookup(ObjectId id, GitObjectType type)
        {
            return mDatabase.Lookup(id, type);
        }

        ObjectDatabase mDatabase;
    }
}
