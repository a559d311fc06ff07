/*
 * Declares lock operations of a repository: a listing with paging, ordering and filters, and an
 * edit over item ids and holder branch ids. Each member takes a SEID and the PlasticMethodCall.
 */
using System;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface ILocksQuery
    {
        /// <summary>
        /// Offset, limit and ordering are nullable here, and the result is a ModelWithTotal rather
        /// than a ModelWithOffset.
        /// </summary>
        ModelWithTotal<LockModel> GetAll(
            string organization,
            RepId targetRepId,
            int? offset,
            int? limit,
            LockOrder? orderByType,
            OrderByDirection? orderByDirection,
            string search,
            long[] filterBranchIds,
            string[] filterOwners,
            DateTime? filterStartDate,
            DateTime? filterEndDate,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// editLockTypeModel says which edit applies to the given items and holder branches.
        /// </summary>
        void EditLocks(
            string orgName,
            RepId repId,
            long[] itemIds,
            long[] holderBranchIds,
            EditLockTypeModel editLockTypeModel,
            SEID user,
            PlasticMethodCall methodCall);
    }
}
