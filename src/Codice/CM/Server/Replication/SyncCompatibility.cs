/*
 * Refuses replication between two repositories that are each synchronized with a different
 * external repository. The sync setting is the "git-repo-sync" attribute on changeset zero, read
 * locally through the data layer and remotely through the attribute and replication handlers. It
 * is parsed into a SyncRepositoryMapping. If either side lacks the attribute, or both map to the
 * same repository GUID, nothing happens; otherwise a CmException is thrown. Remote reads go
 * through RunRemoteCall so the shared remote credentials are kept up to date.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Sync;
using Codice.CM.Data;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Replication
{
    internal static class SyncCompatibility
    {
        internal static void CheckSyncCompatibility(
            uint localOrgId,
            RepId localRepId,
            string remoteOrganization,
            RepositoryInfo remoteRepInfo,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            IReplicationHandler replicationHandler,
            bool bFetch)
        {
            SyncRepositoryMapping localRepMapping = GetLocalSyncMapping(localOrgId, localRepId);

            if (localRepMapping == null)
                return;

            SyncRepositoryMapping remoteRepMapping = GetRemoteSyncMapping(
                remoteOrganization, remoteRepInfo, remoteCredentials, replicationHandler);

            if (remoteRepMapping == null)
                return;

            // Both sides are synchronized with the same repository, so replication may go ahead.
            if (localRepMapping.RepositoryGuid == remoteRepMapping.RepositoryGuid)
                return;

            // The remote mapping is passed first on a fetch and the local one first otherwise, so
            // the order of the message arguments follows the direction of replication.
            if (bFetch)
            {
                throw new CmException("SYNC_REPLICA_DIFFERENT_SOURCES",
                    remoteRepMapping.RepositoryGuid, remoteRepMapping.Url,
                    localRepMapping.RepositoryGuid, localRepMapping.Url);
            }

            throw new CmException("SYNC_REPLICA_DIFFERENT_SOURCES",
                localRepMapping.RepositoryGuid, localRepMapping.Url,
                remoteRepMapping.RepositoryGuid, remoteRepMapping.Url);
        }

        static SyncRepositoryMapping GetLocalSyncMapping(uint orgId, RepId repId)
        {
            AttributeInfo syncAttrInfo = DataQueryFactory.Get().GetAttributeInfo(
                orgId, repId, "git-repo-sync");

            if (syncAttrInfo == null)
                return null;

            // Changeset zero is the object that carries the attribute value; it is looked up under
            // the implicit transaction.
            ChangesetInfo zeroCsetInfo = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, 0, Constants.IMPLICIT_TRANSACTION);

            AttributeRealizationInfo realInfo = DataQueryFactory.Get().
                FindAttributeRealizationForObject(orgId, repId, syncAttrInfo.Id, zeroCsetInfo.Id);

            if (realInfo == null)
                return null;

            return SyncAttributeParser.Parse(realInfo.Value);
        }

        static SyncRepositoryMapping GetRemoteSyncMapping(
            string remoteOrganization,
            RepositoryInfo repInfo,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            IReplicationHandler replicationHandler)
        {
            IAttributeHandler attributeHandler = ServiceLocator.GetServiceLocallyOrRemotely<IAttributeHandler>(
                repInfo.Server, "AttributeHandler", null);

            // Each remote query is a separate call with its own temporary context under the
            // implicit transaction.
            AttributeInfo syncAttrInfo = RunRemoteCall.RunAndRefreshCredentials(
                remoteOrganization, remoteCredentials, Constants.IMPLICIT_TRANSACTION,
                delegate ()
                {
                    return attributeHandler.GetAttributeInfoByName(
                        repInfo.Id, "git-repo-sync");
                });

            if (syncAttrInfo == null)
                return null;

            long zeroCsetId = RunRemoteCall.RunAndRefreshCredentials(
                remoteOrganization, remoteCredentials, Constants.IMPLICIT_TRANSACTION,
                delegate ()
                {
                    // The remote object id of changeset zero is found through its fixed GUID
                    // rather than by number.
                    return replicationHandler.GetObjectId(
                        repInfo.Id, InternalGuids.ChangesetZero);
                });

            // Only one object id is requested, so the first entry of the result is the realization
            // for changeset zero, or null if there is none.
            AttributeRealizationInfo realInfo = RunRemoteCall.RunAndRefreshCredentials(
                remoteOrganization, remoteCredentials, Constants.IMPLICIT_TRANSACTION,
                delegate ()
                {
                    return attributeHandler.GetAttributeRealizationForObjects(
                        repInfo.Id, "git-repo-sync",
                        new List<long>(new long[] { zeroCsetId }));
                })[0];

            if (realInfo == null)
                return null;

            return SyncAttributeParser.Parse(realInfo.Value);
        }
    }
}
