/*
 * Declares the changeset operations of a repository: existence checks by number or GUID, an
 * unpaged and a paged listing, a single lookup and a deletion. Each member takes the caller's SEID
 * and the PlasticMethodCall of the request.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IChangesetsQuery
    {
        bool Exists(
            string organization,
            RepId repId,
            long changesetId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes an int changeset id and no organization name, unlike the long-id overload.
        /// </summary>
        bool Exists(RepId repId, int changesetId, SEID seid, PlasticMethodCall methodCall);

        bool Exists(
            string organization,
            RepId repId,
            Guid csetGuid,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Unpaged listing by a nullable date range and a nullable branchId; includeCanBeDeleted
        /// and includeMergeInfo ask for extra fields on each model.
        /// </summary>
        IEnumerable<ChangesetModel> GetAll(
            string organization,
            RepId repId,
            DateTime? start,
            DateTime? end,
            long? branchId,
            bool includeCanBeDeleted,
            bool includeMergeInfo,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Paged form: filterBranchIds and filterOwners take arrays, and hidden selects hidden
        /// changesets.
        /// </summary>
        ModelWithOffset<ChangesetModel> GetAll(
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
            PlasticMethodCall methodCall);

        /// <summary>
        /// Single lookup with the same include flags as the listings plus includeAttributeValues.
        /// </summary>
        ChangesetModel GetChangeset(
            string organization,
            RepId repId,
            long changesetId,
            bool includeCanBeDeleted,
            bool includeMergeInfo,
            bool includeAttributeValues,
            bool hidden,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns a bool for the deletion of the changeset given by id.
        /// </summary>
        bool DeleteChangeset(
            string orgName,
            RepId targetRepId,
            long changesetId,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
