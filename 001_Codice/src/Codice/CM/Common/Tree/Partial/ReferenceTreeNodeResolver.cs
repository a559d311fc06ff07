namespace Codice.CM.Common.Tree.Partial
{
    /// <summary>
    /// Replaces a reference node of a partial tree with the subtree of the revision it points to,
    /// when that subtree can be had.
    /// </summary>
    public abstract class ReferenceTreeNodeResolver
    {
        public abstract bool TryResolveReference(
            ReferenceTreeNode reference, out TreeNode resolvedTree);
    }
}
