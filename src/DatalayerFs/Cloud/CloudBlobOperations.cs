/*
 * Declares blob contracts keyed by organization id and repository id: deleting organizations,
 * repositories and revisions; checking what exists; sizing segments; and migrating segments
 * asynchronously. The three deletion interfaces are public. The other four have no access
 * modifier, so they are internal to this assembly.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Data;
using System.Threading;
using System.Threading.Tasks;

namespace DatalayerFs.Cloud
{
    public interface IDeleteOrganizationBlobs
    {
        void DeleteOrganization(uint orgId);
    }

    public interface IDeleteRepositoryBlobs
    {
        void DeleteRepository(uint orgId, RepId repId);
    }

    public interface IDeleteRevisionBlobs
    {
        void DeleteRevisions(uint orgId, RepId repId, List<long> revIds);
        /// <summary>
        /// It takes the same arguments as DeleteRevisions and differs only in name.
        /// </summary>
        void DeleteRevisionsImmediately(uint orgId, RepId repId, List<long> revIds);
    }

    /// <summary>
    /// Without a modifier this interface is internal, so code outside the assembly cannot implement
    /// or use it.
    /// </summary>
    interface IExistOnCloud
    {
        HashSet<DataObjIdPlusSegment> GetExistingSegments(uint orgId, RepId repId,
            IList<DataObjIdPlusSegment> fileDatas);
        HashSet<long> GetExistingRevisions(uint orgId, RepId repId, IList<long> revIds);
        List<uint> GetExistingOrganizationIds();
        HashSet<RepId> GetExistingRepositoriesIds(uint orgId);
    }

    interface IGetSizeOnCloud
    {
        long GetTotalSizeForSegments(uint orgId, RepId repId, IList<DataObjIdPlusSegment> fileDatas);
        /// <summary>
        /// It is the only synchronous member here that takes a CancellationToken.
        /// </summary>
        List<long> GetSizeForSegments(
            uint orgId, RepId repId, IList<DataObjIdPlusSegment> segments, CancellationToken cancellationToken);
    }

    /// <summary>
    /// It extends IDisposable, so callers must dispose implementations, for example with a using
    /// statement.
    /// </summary>
    interface IMigrateFromForeignCloud : IDisposable
    {
        Task<MigrateFromForeignCloudResult> MigrateAsync(
            uint orgId, RepId repId, List<DataObjIdPlusSegment> requests, string baseDownloadPath,
            CancellationToken cancellationToken);
    }
}
