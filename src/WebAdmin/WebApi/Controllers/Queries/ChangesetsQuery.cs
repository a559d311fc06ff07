/*
 * Answers web admin requests about changesets in one repository: existence checks, an unpaged and
 * a paged listing, a single lookup and deletion. Queries come from QueryBuilder and run either
 * through ObjectFinder or directly on the server item handler inside
 * AuthenticatedCall.RunForOrganization. Each raw ChangesetExtendedInfo then goes through
 * BuildChangesetModel, which adds code reviews, the owner name, labels and, on request,
 * deletability, merge and attribute data. The only instance state is one SeidNameResolver, which
 * maps owner SEIDs to names and filter names back to SEIDs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Queries.Impl;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class ChangesetsQuery : IChangesetsQuery
    {
        /// <summary>
        /// Reports true when ObjectFinder finds a changeset with this numeric id in the
        /// organization's repository.
        /// </summary>
        bool IChangesetsQuery.Exists(
            string organization,
            RepId repId,
            long changesetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindChangeset(
                organization,
                repId,
                changesetId,
                seid,
                methodCall) != null;
        }

        /// <summary>
        /// Widens the int id to long and uses the FindChangeset overload that takes no organization
        /// name.
        /// </summary>
        bool IChangesetsQuery.Exists(
            RepId repId,
            int changesetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindChangeset(repId, (long)changesetId, seid, methodCall) != null;
        }

        /// <summary>
        /// Same check as the numeric overload, but it matches the changeset by its GUID.
        /// </summary>
        bool IChangesetsQuery.Exists(
            string organization,
            RepId repId,
            Guid csetGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindChangeset(
                organization,
                repId,
                csetGuid,
                seid,
                methodCall) != null;
        }

        /// <summary>
        /// Unpaged listing filtered by an optional date range and branch. It passes an empty marker
        /// array, so every model has no labels, and attribute values are never included.
        /// </summary>
        IEnumerable<ChangesetModel> IChangesetsQuery.GetAll(
            string organization,
            RepId repId,
            DateTime? start,
            DateTime? end,
            long? branchId,
            bool includeCanBeDeleted,
            bool includeMergeInfo,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            Query query = QueryBuilder.BuildChangesetsQuery(
                start,
                end,
                branchId);

            IEnumerable<ChangesetExtendedInfo> findCsets = ObjectFinder.FindObjects<ChangesetExtendedInfo>(
                organization,
                repId,
                query,
                seid,
                methodCall);

            // Select is deferred, so each model is built only when the caller enumerates the
            // sequence. Each one costs a review lookup, plus a deletability or merge lookup when
            // those flags are set.
            return findCsets.Select(csetInfo => BuildChangesetModel(
                    organization,
                    repId,
                    csetInfo,
                    Array.Empty<MarkerInfo>(),
                    mSeidNameResolver,
                    includeCanBeDeleted,
                    includeMergeInfo,
                    false,
                    seid,
                    methodCall));
        }

        /// <summary>
        /// Paged listing that supports search, owner and branch filters, ordering and moving
        /// forward or backward between pages.
        /// </summary>
        public ModelWithOffset<ChangesetModel> GetAll(
            string organization,
            RepId repId,
            uint nextOffset,
            uint previousOffset,
            uint limit,
            string search,
            DateTime? filterStartDate,
            DateTime? filterEndDate,
            long[] filterBranchIds,
            string[] filterOwners,
            ChangesetOrderByType orderByType,
            OrderByDirection orderByDirection,
            bool includeCanBeDeleted,
            bool includeMergeInfo,
            bool hidden,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A non-zero previousOffset means the caller is paging backwards. For example,
            // previousOffset 40 and nextOffset 60 give offset 40 and a Backwards query below,
            // while 0 and 60 give offset 60 and Forward.
            uint effectiveOffset = previousOffset != 0 ? previousOffset : nextOffset;

            // The ?. makes seidOwners null when no owner filter is given. Owner names that resolve
            // to no SEID are dropped rather than failing the request.
            SEID[] seidOwners = filterOwners
                ?.Select(name => mSeidNameResolver.ResolveSeidFromName(organization, name))
                .Where(ownerSeid => ownerSeid != null)
                .ToArray();

            Query query = QueryBuilder.BuildChangesetsQuery(
                effectiveOffset,
                limit,
                search,
                filterStartDate,
                filterEndDate,
                filterBranchIds,
                seidOwners,
                hidden,
                orderByType,
                orderByDirection);

            // Runs the query directly on the item handler instead of through ObjectFinder, because
            // the offset-aware result carries the paging data that ModelWithOffset needs.
            QueryResultWithOffset queryResult = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    return GetItemHandler()
                        .ExecuteSimpleQueryWithOffsetResult(
                            Organizations.GetOrganizationIdFromName(
                                Organizations.GetIfConfigured(), organization),
                            repId,
                            query,
                            previousOffset == 0
                                ? EnumQueryDirection.Forward
                                : EnumQueryDirection.Backwards,
                            Constants.IMPLICIT_TRANSACTION,
                            seid,
                            CmEnvironment.MachineName);
                });

            // The query result is expected to be a ChangesetExtendedInfoArray, and its Data is
            // cast element by element to build a typed list.
            List<ChangesetExtendedInfo> changesetInfos =
                ((ChangesetExtendedInfoArray)queryResult.Result).Data
                .Cast<ChangesetExtendedInfo>()
                .ToList();

            // Fetches labels for the whole page in one query keyed by all its changeset ids.
            // GetLabels then picks out each changeset's own labels, which avoids one label query
            // per changeset.
            MarkerInfo[] markerInfos =
                ObjectFinder.FindObjects<MarkerInfo>(
                    organization,
                    repId,
                    QueryBuilder.BuildCLabelChangesetIdsQuery(
                        changesetInfos.Select(info => info.ChangesetId).ToArray()),
                    seid,
                    methodCall).ToArray();

            IEnumerable<ChangesetModel> models = changesetInfos.Select(csetInfo => BuildChangesetModel(
                    organization,
                    repId,
                    csetInfo,
                    markerInfos,
                    mSeidNameResolver,
                    includeCanBeDeleted,
                    includeMergeInfo,
                    false,
                    seid,
                    methodCall));

            // Passes the offset that was actually used, so the returned model reflects whichever
            // of the two offsets drove the query.
            return new ModelWithOffset<ChangesetModel>(models, queryResult, effectiveOffset);
        }

        /// <summary>
        /// Returns the model for one changeset, or null when the query finds none. It is the only
        /// path that can include attribute values.
        /// </summary>
        ChangesetModel IChangesetsQuery.GetChangeset(
            string organization,
            RepId repId,
            long changesetId,
            bool includeCanBeDeleted,
            bool includeMergeInfo,
            bool includeAttributeValues,
            bool hidden,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            Query query = QueryBuilder.BuildChangesetIdQuery(changesetId, hidden);

            // FirstOrDefault leaves csetInfo null when no changeset matches the id with the given
            // hidden setting.
            ChangesetExtendedInfo csetInfo = ObjectFinder.FindObjects<ChangesetExtendedInfo>(
                organization,
                repId,
                query,
                seid,
                methodCall).FirstOrDefault();

            MarkerInfo[] markerInfos = Array.Empty<MarkerInfo>();
            // Skips the label query for a missing changeset. BuildChangesetModel then returns null
            // for it.
            if (csetInfo != null)
            {
                markerInfos = ObjectFinder.FindObjects<MarkerInfo>(
                    organization,
                    repId,
                    QueryBuilder.BuildCLabelChangesetIdsQuery(
                        new long[] { csetInfo.ChangesetId }),
                    seid,
                    methodCall).ToArray();
            }

            return BuildChangesetModel(
                organization,
                repId,
                csetInfo,
                markerInfos,
                mSeidNameResolver,
                includeCanBeDeleted,
                includeMergeInfo,
                includeAttributeValues,
                seid,
                methodCall);
        }

        /// <summary>
        /// Turns one changeset record into its API model. Optional parts stay null unless their
        /// flag is set, so callers can tell "not requested" apart from an empty result.
        /// </summary>
        static ChangesetModel BuildChangesetModel(
            string organization,
            RepId repId,
            ChangesetExtendedInfo csetInfo,
            MarkerInfo[] markerInfos,
            ISeidNameResolver seidNameResolver,
            bool includeCanBeDeleted,
            bool includeMergeInfo,
            bool includeAttributeValues,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            if (csetInfo == null)
            {
                return null;
            }

            // Reviews are always fetched, one server call per changeset, because the review count
            // and review ids are always part of the model.
            List<ReviewInfo> reviews = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () => GetReviewHandler().GetReviewsByTypeId(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId, ObjectType.ChangeSet,
                    csetInfo.ChangesetId,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            string owner = seidNameResolver.ResolveSeidName(organization, csetInfo.Owner);

            // Null means deletability was not requested, which differs from a computed false.
            bool? changesetCanBeDeleted = null;

            if (includeCanBeDeleted)
            {
                changesetCanBeDeleted = ObjectFinder.CanDeleteChangeset(
                    organization,
                    repId,
                    csetInfo.ChangesetId,
                    seid,
                    methodCall);
            }

            MergeInfoModel[] mergeInfos = null;

            if (includeMergeInfo)
            {
                // Merge info is built from the changeset record together with its branch name.
                mergeInfos = MergeQuery.BuildMergeModel(
                    organization,
                    repId,
                    csetInfo,
                    seid,
                    methodCall,
                    csetInfo.BranchName);
            }

            AttributeValueModel[] attributeValues = null;
            if (includeAttributeValues)
            {
                // The changeset number is passed both as a string and as a number, along with the
                // internal object id. All three identify the target for the attribute lookup.
                attributeValues = AttributesQuery.GetAppliedAttributeValuesForTarget(
                    organization,
                    repId,
                    AttributeTargetType.Changeset,
                    csetInfo.ChangesetId.ToString(),
                    csetInfo.ChangesetId,
                    csetInfo.Id,
                    seid,
                    methodCall).ToArray();
            }

            // Id, ChangesetId and ParentId are narrowed to int for the model. HasCodeReview,
            // CodeReviewsCount and CodeReviewIds all come from the same list, so two reviews give
            // true, 2 and both ids.
            return new ChangesetModel
            {
                Id = (int)csetInfo.Id,
                ChangesetId = (int)csetInfo.ChangesetId,
                RepositoryId = repId.ToString(),
                ParentChangesetId = (int)csetInfo.ParentId,
                Branch = csetInfo.BranchName,
                BranchId = csetInfo.BranchId,
                Owner = owner,
                Date = csetInfo.UtcTimeStamp,
                Comment = csetInfo.Comment,
                Guid = csetInfo.GUID,
                Type = "changeset",
                HasCodeReview = reviews.Any(),
                CodeReviewsCount = reviews.Count,
                CodeReviewIds = reviews.Select(info => info.Id).ToArray(),
                Labels = GetLabels(markerInfos, csetInfo),
                CanBeDeleted = changesetCanBeDeleted,
                MergeInfo = mergeInfos,
                AttributeValues = attributeValues,
            };
        }

        /// <summary>
        /// Deletes the changeset through the item handler under the caller's organization context
        /// and returns the handler's result.
        /// </summary>
        public bool DeleteChangeset(
            string orgName,
            RepId targetRepId,
            long changesetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(
                orgName, seid, methodCall, () =>
                GetItemHandler().DeleteChangeset(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), orgName),
                    targetRepId,
                    changesetId,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));
        }

        /// <summary>
        /// Keeps only the markers attached to this changeset. For example, markers on changesets 5,
        /// 5 and 7 give two label names for changeset 5 and none for 6.
        /// </summary>
        static string[] GetLabels(MarkerInfo[] markerInfos, ChangesetInfo csetInfo)
        {
            return markerInfos
                .Where(info => info.Changeset == csetInfo.ChangesetId)
                .Select(info => info.Name)
                .ToArray();
        }

        /// <summary>
        /// Looks up the review service by name on every call. The cast throws if the registered
        /// service is not an IServerReviewHandler.
        /// </summary>
        static IServerReviewHandler GetReviewHandler()
        {
            return (IServerReviewHandler)ServiceGarage.Get().FindExternalService(
                "ReviewHandler");
        }

        /// <summary>
        /// Looks up the item service by name on every call. It is shared by the paged query and by
        /// deletion.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        /// <summary>
        /// One resolver per query instance, used for owner name lookups in every model and for
        /// owner filter resolution.
        /// </summary>
        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
