/*
 * Merge resolver that takes the ancestor tree from exactly one common ancestor changeset,
 * overriding only GetAncestorTree of MergeResolver.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public class WeightMergeResolver : MergeResolver
    {
        public WeightMergeResolver(
            MergeResolver.ITreeProvider treeProvider, ITreeRevisionProvider treeRevProvider)
            : base(treeProvider, treeRevProvider)
        {
        }

        protected override TreeNode GetAncestorTree(
            uint orgId, RepositoryInfo repInfo, long srcCsetId, long dstCsetId,
            long[] ancestorCsetIds, MergeResult mergeResult,
            Dictionary<long, TreeNode> indexedTrees,
            Guid trId, SEID user, string clientMachine)
        {
            // A null list, an empty one or several ancestors all end the merge with
            // NO_COMMON_ANCESTOR.
            if (ancestorCsetIds == null || ancestorCsetIds.Length != 1)
                throw new CmException("NO_COMMON_ANCESTOR", srcCsetId, dstCsetId, repInfo.ToString());

            return GetTree(ancestorCsetIds[0], indexedTrees);
        }
    }
}
