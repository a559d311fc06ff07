/*
 * Generic merge-graph contracts over a changeset id type T: a provider answers graph queries such
 * as parents, branches, merge links, depth, null and root ids, and accepts new links and
 * changesets through IDynamicMergeInfoProvider, while ICommonAncestor computes common ancestors
 * and parents.
 */
using Codice.CM.Common;
using System.Collections.Generic;

namespace Codice.CM.Server.Merge
{
    public interface ICommonAncestorProvider<T> : IDynamicMergeInfoProvider
    {
        bool ExistsCset(T csetId);

        bool IsSameBranch(T srcCsetId, T dstCsetId);

        T GetBranchId(T csetId);

        ulong GetDepthCriterion(T csetId);

        T GetLinkSource(MergeLink link);

        T GetParentId(T csetId);

        /// <summary>
        /// T has no constraints, so null and equality checks for ids are offered as members of the
        /// provider.
        /// </summary>
        T GetNullId();

        bool IsNullId(T csetId);

        bool IsSameId(T csetIdA, T csetIdB);

        T GetRootId();

        List<MergeLink> FindMergeLinksToChangeset(T csetId);
    }

    public interface ICommonAncestor<T>
    {
        /// <summary>
        /// Returns a list, so more than one common ancestor can be reported for a pair of
        /// changesets.
        /// </summary>
        List<T> GetCommonAncestors(T src, T dst);
        T GetCommonAncestor(T src, T dst);
        T GetParent(T src);
    }

    public interface IDynamicMergeInfoProvider
    {
        void AddMergeLink(MergeLink link);
        void AddCherryPickMergeLink(MergeLink link);
        void AddCherryPickSubtractiveLink(MergeLink link);
        void AddCset(MergeChangeset cset);
    }
}
