/*
 * Holds a mount id and tree node and builds the TreeNodeCache from them only when Cache is first
 * read.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Update.Partial
{
    // Defers TreeNodeCache construction until the cache is first accessed.
    internal class LazyTreeNodeCache
    {
        internal TreeNodeCache Cache
        {
            // After the first build the stored cache is returned on every later read.
            get
            {
                if (mCache == null)
                    mCache = TreeNodeCache.Build(mMountId, mTree);
                return mCache;
            }
        }

        internal LazyTreeNodeCache(MountPointId mountId, TreeNode tree)
        {
            mMountId = mountId;
            mTree = tree;
        }

        TreeNodeCache mCache;
        readonly MountPointId mMountId;
        readonly TreeNode mTree;
    }
}
