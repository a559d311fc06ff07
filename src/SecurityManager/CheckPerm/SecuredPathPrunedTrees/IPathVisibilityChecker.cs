/*
 * Per-organization path visibility queries, for all paths at once or for one given path.
 */
#nullable enable

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public interface IPathVisibilityChecker
    {
        bool AreAllPathsVisible(uint orgId);
        bool IsPathVisible(uint orgId, string path);
    }
}
