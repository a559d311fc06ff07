using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Data;

namespace Codice.CM.Server.Cloud
{
    /// <summary>
    /// Resolves a reference node of a partial tree to the full subtree of the revision it points
    /// to, read from the repository's stored trees.
    /// </summary>
    public class ReferenceTreeNodeResolver
    {
        public ReferenceTreeNodeResolver(uint orgId, RepId repId, Guid trId)
        {
            mOrgId = orgId;
            mRepId = repId;
            mTrId = trId;
        }

        /// <summary>
        /// False, with a null tree, when the revision has no stored tree.
        /// </summary>
        public bool TryResolveReference(ReferenceTreeNode reference, out TreeNode tree)
        {
            tree = DataQueryFactory.Get().GetChangesetTreeForRevision(
                mOrgId, mRepId, reference.RevId, mTrId);

            return tree != null;
        }

        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly Guid mTrId;
    }
}
