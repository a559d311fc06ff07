/*
 * Defers the breadth-first fill of the whole tree until a lookup misses, and then fills once.
 * Entries set beforehand with SetNodeParent are answered without the fill, and a lookup of the
 * root, which has no parent, never triggers it.
 */
namespace Codice.CM.Common.Tree
{
    public class ParentNodeCacheWithLazyFill<T> : ParentNodeCache<T> where T : TreeNode
    {
        public ParentNodeCacheWithLazyFill(T tree)
        {
            mTree = tree;
            mbIsFullyFilled = false;
        }

        public override bool TryGetParent(T node, out T parent)
        {
            bool bFound = base.TryGetParent(node, out parent);

            if (bFound)
                return true;

            // After the one fill a miss stays a miss; later changes to the tree are seen only
            // through SetNodeParent.
            if (mbIsFullyFilled || ReferenceEquals(node, mTree))
                return false;

            FillCache(mTree);

            mbIsFullyFilled = true;

            return base.TryGetParent(node, out parent);
        }

        readonly T mTree;
        bool mbIsFullyFilled;
    }
}
