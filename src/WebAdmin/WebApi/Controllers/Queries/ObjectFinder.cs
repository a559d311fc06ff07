/*
 * Looks up version-control objects on the server for the web API: branches, changesets, items,
 * revisions, labels, reviews and free-form query results. Every method wraps its server call in
 * AuthenticatedCall.RunForOrganization with the caller's organization, SEID and PlasticMethodCall,
 * and turns the organization name into a numeric id through
 * Organizations.GetOrganizationIdFromName. Most calls go through handler services fetched by name
 * from ServiceGarage on each call; others go straight to DataQueryFactory. The class holds no
 * state, so calls need no set order. Overloads without an organization pass string.Empty for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class ObjectFinder
    {
        /// <summary>
        /// Runs the query through the item handler's ExecuteSimpleQuery, then uses ListCast to pull
        /// the list out of whatever wrapper the result type uses.
        /// </summary>
        internal static IEnumerable<T> FindObjects<T>(
            string organization,
            RepId repId,
            Query query,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A null query returns an empty array without authenticating or contacting the server.
            if (query == null)
            {
                return new T[] { };
            }

            object result = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetItemHandler().ExecuteSimpleQuery(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, query, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            // Cast<T> is deferred, so a T that does not match the element type throws
            // InvalidCastException only when the caller enumerates the result, not inside this
            // method.
            return ListCast<T>(query, result).Cast<T>();
        }

        /// <summary>
        /// Delegates to the name-based overload with string.Empty as the organization.
        /// </summary>
        internal static BranchInfo FindBranch(RepId repId, string branchName, SEID seid, PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindBranch(string.Empty, repId, branchName, seid, methodCall);
        }

        /// <summary>
        /// Resolves a branch by its name through the branch handler.
        /// </summary>
        internal static BranchInfo FindBranch(
            string organization,
            RepId repId,
            string branchName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetBranchHandler().GetBranchInfoByName(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, branchName, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Resolves a branch by its GUID; the same handler method name as the numeric-id overload
        /// is used, picked by argument type.
        /// </summary>
        internal static BranchInfo FindBranch(
            string organization,
            RepId repId,
            Guid branchGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetBranchHandler().GetBranchInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, branchGuid, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Asks the branch handler for the repository's main branch; no branch name or id is
        /// needed.
        /// </summary>
        internal static BranchInfo FindMainBranch(
            string organization,
            RepId repId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetBranchHandler().GetMainBranch(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Resolves a branch by its numeric id.
        /// </summary>
        internal static BranchInfo FindBranch(
            string organization,
            RepId repId,
            long branchId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetBranchHandler().GetBranchInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, branchId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        internal static BranchInfo FindBranch(
            RepId repId,
            long branchId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Delegates to the numeric-id overload with string.Empty as the organization.
            return ObjectFinder.FindBranch(string.Empty, repId, branchId, seid, methodCall);
        }

        /// <summary>
        /// Fetches many branches in one handler call and keys them by BranchInfo.Id. Ids the
        /// handler does not return are simply absent from the dictionary, unlike GetItemIds, which
        /// fills gaps with -1.
        /// </summary>
        internal static Dictionary<long, BranchInfo> GetBranchInfos(
            string organization,
            RepId repId,
            IList<long> branchIds,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            Dictionary<long, BranchInfo> result = new Dictionary<long, BranchInfo>();

            // An empty id list returns an empty dictionary without authenticating or calling the
            // server.
            if (!branchIds.Any())
            {
                return result;
            }

            IEnumerable<BranchInfo> brInfos = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetBranchHandler().GetBranchInfos(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, branchIds.ToList(), Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            foreach (BranchInfo brInfo in brInfos)
            {
                // Dictionary.Add throws ArgumentException if the handler returns two branches with
                // the same Id.
                result.Add(brInfo.Id, brInfo);
            }

            return result;
        }

        /// <summary>
        /// Same batch lookup as GetBranchInfos, but keeps only each branch's BranchName. branchIds
        /// is enumerated twice, once by Count and once by ToList inside the lambda, so a lazily
        /// built sequence is evaluated twice.
        /// </summary>
        internal static Dictionary<long, string> GetBranchNames(
            string organization,
            RepId repId,
            IEnumerable<long> branchIds,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            Dictionary<long, string> result = new Dictionary<long, string>();

            if (branchIds.Count() == 0)
            {
                return result;
            }

            IEnumerable<BranchInfo> brInfos = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetBranchHandler().GetBranchInfos(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, branchIds.ToList(), Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            foreach (BranchInfo brInfo in brInfos)
            {
                // A repeated Id in the handler's reply makes Add throw ArgumentException.
                result.Add(brInfo.Id, brInfo.BranchName);
            }

            return result;
        }

        /// <summary>
        /// Maps each requested revision id to the id of the item it belongs to, with -1 for
        /// revisions the server did not return. For example, if revIds is {10, 11, 12} and the
        /// handler returns revision 10 with item 5 and revision 12 with item 7, the result is
        /// {10:5, 12:7, 11:-1}.
        /// </summary>
        internal static Dictionary<long, long> GetItemIds(
            string organization,
            RepId repId,
            IEnumerable<long> revIds,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            Dictionary<long, long> result = new Dictionary<long, long>();

            // An empty sequence returns an empty dictionary before any server call.
            if (revIds.Count() == 0)
            {
                return result;
            }

            List<RevisionInfo> revInfos = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetItemHandler().GetRevisionsInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, revIds.ToList(), Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            // A null list from the handler returns an empty dictionary, so in this case requested
            // ids get no -1 entries at all.
            if (revInfos == null)
            {
                return result;
            }

            // Null entries are dropped and Distinct uses RevisionInfo's default equality. Two
            // entries that survive Distinct but share an Id make the Add below throw
            // ArgumentException.
            IEnumerable<RevisionInfo> revInfosFiltered = revInfos
                .Where(revInfo => revInfo != null)
                .Distinct();

            foreach (RevisionInfo revInfo in revInfosFiltered)
            {
                result.Add(revInfo.Id, revInfo.ItemId);
            }

            // Except yields distinct values, so an id requested twice but not found gets a single
            // -1 entry instead of a duplicate-key failure. revIds is enumerated again here, its
            // third pass.
            foreach (long revId in revIds.Except(result.Keys))
            {
                result.Add(revId, -1);
            }

            return result;
        }

        /// <summary>
        /// Fetches one code review by its numeric id through the review handler.
        /// </summary>
        public static ReviewInfo FindReview(string organization, RepId repId, long reviewId, SEID seid, PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetReviewHandler().GetReviewInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, reviewId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Lists the reviews attached to a branch, passing ObjectType.Branch with
        /// branchInfo.BranchId. That is a different property from the Id that GetBranchInfos keys
        /// on.
        /// </summary>
        public static List<ReviewInfo> GetReviewsByTypeId(string organization, RepId repId, BranchInfo branchInfo, SEID seid, PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetReviewHandler().GetReviewsByTypeId(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, ObjectType.Branch, branchInfo.BranchId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Asks DataQueryFactory for the child branches of the given branch. The organization id is
        /// worked out before the authenticated call, and the query takes no SEID, transaction or
        /// machine name.
        /// </summary>
        public static List<BranchInfo> GetChildBranches(string organization, RepId repId, long branchInfoId, SEID seid, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => DataQueryFactory.Get().GetChildBranches(orgId, repId, branchInfoId));
        }

        /// <summary>
        /// Lists the changesets on one branch through DataQueryFactory, with the organization id
        /// resolved before the authenticated call.
        /// </summary>
        public static List<ChangesetInfo> GetChangesetsOnBranch(string organization, RepId repId, long branchId, SEID seid, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => DataQueryFactory.Get().GetChangesetsOnBranch(orgId, repId, branchId));
        }

        /// <summary>
        /// Returns ids of reviews matching the given reviewers and statuses. Note the parameter
        /// order puts seid before repId. The caller's seid only authenticates the call; the
        /// reviewers array is the filter.
        /// </summary>
        public static int[] GetReviewIdsByReviewersAndStatus(string organization, SEID seid, RepId repId, SEID[] reviewers, int[] statuses, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => DataQueryFactory.Get().GetReviewIdsByReviewersAndStatus(orgId, repId, reviewers, statuses));
        }

        /// <summary>
        /// Finds the path an item has in the tree of a given changeset by resolving a revision spec
        /// built from the item id and changeset number. Returns null when the resolver finds no
        /// revision tree.
        /// </summary>
        internal static string FindItemPathInCsetTree(
            string organization,
            RepId repId,
            long itemId,
            ChangesetInfo cset,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // The spec pins the item to the changeset's number; the ChangesetInfo itself is also
            // passed to the resolver.
            RevSpec itemRevSpec = new RevSpec
            {
                itemId = itemId,
                changesetNumber = cset.ChangesetId
            };

            // Unlike the other calls here, this one passes an extra true argument to
            // RunForOrganization.
            RevisionTree itemRevisionTree = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => SecuredRevisionSpecResolver.Resolve(Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization), repId, itemRevSpec, cset,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName), true);

            if (itemRevisionTree == null)
            {
                return null;
            }

            return itemRevisionTree.Path;
        }

        /// <summary>
        /// Fetches a changeset by its numeric id through the item handler.
        /// </summary>
        internal static ChangesetInfo FindChangeset(
            string organization,
            RepId repId,
            long csetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetItemHandler().GetChangesetInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, csetId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Delegates to the organization overload with string.Empty.
        /// </summary>
        internal static ChangesetInfo FindChangeset(RepId repId, long csetId, SEID seid, PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindChangeset(string.Empty, repId, csetId, seid, methodCall);
        }

        /// <summary>
        /// Fetches a changeset by GUID; the overload of GetChangesetInfo is picked by the Guid
        /// argument.
        /// </summary>
        internal static ChangesetInfo FindChangeset(
            string organization,
            RepId repId,
            Guid csetGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetItemHandler().GetChangesetInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, csetGuid, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Fetches an item by its numeric id through the item handler.
        /// </summary>
        internal static ItemInfo FindItem(
            string organization,
            RepId repId,
            long itemId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetItemHandler().GetItemInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, itemId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Makes two authenticated calls. DataQueryFactory first turns the GUID into a numeric id
        /// using ObjectType.Item, then the numeric overload fetches the item, resolving the
        /// organization id again.
        /// </summary>
        internal static ItemInfo FindItem(
            string organization,
            RepId repId,
            Guid itemGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            long itemId = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => DataQueryFactory.Get().GetObjectIdFromGuid(orgId, repId, itemGuid, ObjectType.Item));

            return FindItem(organization, repId, itemId, seid, methodCall);
        }

        /// <summary>
        /// Wraps revId in a one-element list so the batch GetRevisionsInfo can serve a single
        /// lookup.
        /// </summary>
        internal static RevisionInfo FindRevision(
            string organization,
            RepId repId,
            long revId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            List<RevisionInfo> revInfos = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetItemHandler().GetRevisionsInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, new List<long> { revId }, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            // A null or empty reply means the revision was not found and yields null; otherwise
            // the first and only entry is returned.
            if (revInfos == null || revInfos.Count == 0)
            {
                return null;
            }

            return revInfos[0];
        }

        /// <summary>
        /// Turns the GUID into a revision id, then fetches that revision with a single-revision
        /// handler call. The organization id is resolved once and reused for both calls.
        /// </summary>
        internal static RevisionInfo FindRevision(string organization, RepId repId, Guid revGuid, SEID seid, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            long revId = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => DataQueryFactory.Get().GetObjectIdFromGuid(orgId, repId, revGuid, ObjectType.Revision));

            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetItemHandler().GetRevisionInfo(orgId, repId, revId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Resolves each GUID to a revision id with its own authenticated call, then fetches all
        /// revisions in one batch. Ids are added in the order of guids. An empty guids list still
        /// makes the batch call with an empty id list.
        /// </summary>
        public static List<RevisionInfo> FindRevisionsByGuid(string organization, RepId repId, List<Guid> guids, SEID seid, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            List<long> revIds = new List<long>();
            foreach (Guid guid in guids)
            {
                // The lambda captures the loop variable guid. In C# 5 and later each foreach
                // iteration has its own variable, and the lambda runs at once inside
                // RunForOrganization.
                revIds.Add(AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                    () => DataQueryFactory.Get().GetObjectIdFromGuid(orgId, repId, guid, ObjectType.Revision)));
            }

            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => DataQueryFactory.Get().GetRevisionInfos(orgId, repId, revIds));
        }


        /// <summary>
        /// Delegates to the organization overload with string.Empty.
        /// </summary>
        internal static MarkerInfo FindLabel(RepId repId, string labelName, SEID seid, PlasticMethodCall methodCall)
        {
            return FindLabel(string.Empty, repId, labelName, seid, methodCall);
        }

        /// <summary>
        /// Labels are served by the marker handler, so a label lookup by name returns a MarkerInfo.
        /// </summary>
        internal static MarkerInfo FindLabel(
            string organization,
            RepId repId,
            string labelName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetMarkerHandler().GetMarkerInfoByName(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, labelName, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Fetches a label by its numeric id through the marker handler.
        /// </summary>
        internal static MarkerInfo FindLabelById(
            string organization,
            RepId repId,
            long labelId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetMarkerHandler().GetMarkerInfo(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, labelId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Asks the item handler for the changeset the branch starts from, given the branch's
        /// numeric id.
        /// </summary>
        internal static ChangesetInfo FindBranchParentChangeset(
            string organization,
            RepId repId,
            long branchId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetItemHandler().GetParentChangesetForBranch(Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, branchId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        /// <summary>
        /// Returns DataQueryFactory's own verdict on whether one changeset can be deleted, within
        /// the implicit transaction.
        /// </summary>
        public static bool CanDeleteChangeset(
            string organization,
            RepId repId,
            long changesetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => DataQueryFactory.Get().CanDeleteChangeset(orgId, repId, changesetId, Constants.IMPLICIT_TRANSACTION));
        }

        /// <summary>
        /// Checks a batch of changesets, turning the checker's exception into a boolean: no
        /// exception means true.
        /// </summary>
        public static bool CanDeleteChangesets(
            string organization,
            RepId repId,
            List<long> csetIds,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () =>
                {
                    try
                    {
                        DataQueryFactory.Get().CheckCanDeleteChangesets(orgId, repId, csetIds);
                        return true;
                    }
                    catch (CmException ex)
                    {
                        // Only a CmException whose KeyMessage starts with CANNOT_DELETE_CHANGESET
                        // means "not deletable". Any other CmException, and every other exception
                        // type, is rethrown with `throw;` so its stack trace is kept.
                        if (ex.KeyMessage.StartsWith("CANNOT_DELETE_CHANGESET"))
                        {
                            return false;
                        }

                        throw;
                    }
                });
        }

        /// <summary>
        /// Fetches the marker handler from ServiceGarage by name on every call and casts it; a
        /// service of another type throws InvalidCastException.
        /// </summary>
        static IServerMarkerHandler GetMarkerHandler()
        {
            return (IServerMarkerHandler)ServiceGarage.Get().FindExternalService("MarkerHandler");
        }

        /// <summary>
        /// Item handler, used for queries, changesets, items and revisions; fetched per call like
        /// the other handlers.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        /// <summary>
        /// Branch handler, used by every branch lookup above.
        /// </summary>
        static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService("BranchHandler");
        }

        /// <summary>
        /// Review handler, used by FindReview and GetReviewsByTypeId.
        /// </summary>
        static IServerReviewHandler GetReviewHandler()
        {
            return (IServerReviewHandler)ServiceGarage.Get().FindExternalService("ReviewHandler");
        }

        /// <summary>
        /// Unwraps the raw ExecuteSimpleQuery result based on query.ObjectType. Revision queries
        /// come back as List&lt;RevisionInfo&gt;; changeset and marker queries come back as wrapper
        /// arrays whose Data holds the list; any other type is cast straight to IList. A result of
        /// an unexpected shape throws InvalidCastException here.
        /// </summary>
        static IList ListCast<T>(Query query, object result)
        {
            IList listResult;
            switch (query.ObjectType)
            {
                case EnumQueryObjectType.Revision:
                    listResult = (List<RevisionInfo>)result;
                    break;
                case EnumQueryObjectType.Changeset:
                    listResult = ((ChangesetExtendedInfoArray)result).Data;
                    break;
                case EnumQueryObjectType.Marker:
                    listResult = ((MarkerExtendedInfoArray)result).Data;
                    break;
                default:
                    listResult = (IList)result;
                    break;
            }

            return listResult;
        }
    }
}
