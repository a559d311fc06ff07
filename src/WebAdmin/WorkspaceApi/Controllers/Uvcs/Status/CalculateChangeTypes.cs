/*
 * Classifies one path of a uvcs workspace as a set of ChangeTypes flags by comparing the cloud
 * workspace node, the uvcs workspace node and its changed-tree node. A missing uvcs node gives
 * Private or Ignored. Otherwise the Cloaked flag is combined with add, move, copy, checkout and
 * content-hash flags, and directories skip the hash comparison.
 */
using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Tree;
using Path = System.IO.Path;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Status
{
    public static class CalculateChangeTypes
    {
        public static ChangeTypes FromNode(
            string uvcsPath, TreeNode cloudWkNode, TreeNode uvcsWkNode,
            WorkspaceTreeChangedNode uvcsChangedNode, Filter cloakedFilter, Filter ignoredFilter)
        {
            // No uvcs workspace node means the item exists only on the cloud side, so it is
            // Private unless the ignored filter matches, and no other flag is combined.
            if (uvcsWkNode == null)
            {
                if (!PathMatcher.Match(ignoredFilter, uvcsPath))
                    return ChangeTypes.Private;

                return ChangeTypes.Ignored;
            }
            
            ChangeTypes result = PathMatcher.Match(cloakedFilter, uvcsPath)
                ? ChangeTypes.Cloaked
                : ChangeTypes.None;
            
            // Without a changed node the only possible difference is content: a file whose cloud
            // hash differs from the uvcs workspace hash gets Changed, and a directory keeps only
            // the cloaked flag.
            if (uvcsChangedNode == null)
            {
                if (cloudWkNode.IsDirectory())
                    return result;

                result |= cloudWkNode.RevInfo.Hash.Equals(uvcsWkNode.RevInfo.Hash) ?
                    ChangeTypes.None : ChangeTypes.Changed;
                return result;
            }

            // Added returns at once, so an added node never also reports Moved, Copied, CheckedOut
            // or Changed.
            if (uvcsChangedNode.Added)
                return result | ChangeTypes.Added;

            if (uvcsChangedNode.Moved)
            {
                result |= ChangeTypes.Moved;
                if (uvcsChangedNode.ReplacedRevInfo != null)
                    result |= ChangeTypes.Replaced;
            }

            if (uvcsChangedNode.Copied)
            {
                // A copy that carries a replaced revision is reported as GarbageCopied instead of
                // Copied.
                result |= uvcsChangedNode.ReplacedRevInfo == null ?
                    ChangeTypes.Copied : ChangeTypes.GarbageCopied;
            }

            if (uvcsChangedNode.IsDirectory())
            {
                // A checked-out directory counts as CheckedOut only while it has no changed
                // children.
                if (uvcsChangedNode.CheckedOut && !uvcsChangedNode.HasChildren)
                    result |= ChangeTypes.CheckedOut;
                return result;
            }

            if(uvcsChangedNode.CheckedOut)
                result |= ChangeTypes.CheckedOut;

            if (cloudWkNode.IsDirectory())
                return result;

            // Files are compared against the changed node's revision hash, not the uvcs workspace
            // node's.
            if(!cloudWkNode.RevInfo.Hash.Equals(uvcsChangedNode.RevInfo.Hash))
                result |= ChangeTypes.Changed;

            return result;
        }
    }
}
