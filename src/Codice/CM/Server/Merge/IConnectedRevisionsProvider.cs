/*
 * Declares changeset graph navigation that is generic over the id type T and a link type U, which
 * must derive from MergeLink. Because T is unconstrained, generic code cannot compare ids with ==,
 * so null ids and equality go through GetNullId, IsNullId and IsSameId.
 */
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    public interface IConnectedRevisionsProvider<T, U>
        where U : MergeLink
    {
        bool ExistsCset(T csetId);

        List<T> GetChildrenChangesetsOf(T csetId);

        T GetParentId(T csetId);

        T GetLinkSource(U lnk);

        T GetLinkDestination(U lnk);

        ulong GetDepthCriterion(T csetId);

        ulong GetDepthConfidanceRange();

        List<U> FindMergeLinksFromChangeset(T csetId);

        List<U> FindCherryPickingLinksFromChangeset(T csetId);

        List<U> FindCherryPickingSubtractiveLinksFromChangeset(T csetId);

        T GetNullId();

        bool IsSameId(T csetIdA, T csetIdB);

        bool IsNullId(T csetId);
    }
}
