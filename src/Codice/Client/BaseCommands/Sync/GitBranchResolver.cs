/*
 * Finds the branch for a foreign revision in two steps. The commit resolver gives the revision's
 * reference name, and the branch reference mapper then gives the branch for that name together
 * with the parent changeset id.
 */
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitBranchResolver
    {
        public GitBranchResolver(ICommitReferenceResolver refResolver, GitBranchReferenceMapper branchRefMapper)
        {
            mReferenceResolver = refResolver;
            mBranchRefMapper = branchRefMapper;
        }

        internal long GetBranchId(string rev, long parentCsetId)
        {
            string refName = GetReferenceName(rev);
            // The parent changeset id is passed on to the mapper unchanged, and only the Id of the
            // returned branch reference is kept.
            return mBranchRefMapper.GetBranchReference(refName, parentCsetId).Id;
        }

        internal string GetReferenceName(string rev)
        {
            return mReferenceResolver.GetReferenceName(rev);
        }

        ICommitReferenceResolver mReferenceResolver;
        GitBranchReferenceMapper mBranchRefMapper;
    }
}
