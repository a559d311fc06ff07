/*
 * Runs the data phase of receiving an organization from a source node. It reads the queued
 * incoming-organization record, syncs the organization's blobs from the source storage, checks
 * their integrity, and reports each stage back to the source node through the status updater. When
 * the record's goal is Move, the organization is registered locally, but only after the data has
 * synced and passed the check. If blobs are missing, the run reports Errored and returns without
 * rethrowing. Any other exception also deletes the organization by id for a Move, reports Errored
 * and is rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Cloud.OrganizationMoving.Api;

using DatalayerFs.OrganizationMoving;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public sealed class ProcessIncomingOrganizationData
    {
        /// <summary>
        /// Wires the production collaborators. The status updater reports to the source node
        /// through a REST client and identifies this server by its public name and web admin base
        /// URI. The same Organizations instance serves as both the add and the delete dependency.
        /// </summary>
        public static ProcessIncomingOrganizationData Build(
            ServerConf serverConf,
            IncomingOrganization incomingOrganization,
            Organizations organizations,
            NetworkResilientHttpClient httpClient,
            IActiveAlertTopic activeAlertTopic)
        {
            ServerPublicAccessInfo publicAccessInfo = serverConf.GetServerPublicAccessInfo();

            return new ProcessIncomingOrganizationData(
                incomingOrganization,
                new UpdateSourceOrganizationStatus(
                    incomingOrganization,
                    new SourceNodeRestClient(httpClient),
                    publicAccessInfo.ServerName,
                    publicAccessInfo.BuildWebAdminBaseUri().ToString()),
                new SyncOrganizationData(),
                new CheckOrganizationIntegrity(),
                organizations,
                organizations,
                activeAlertTopic);
        }

        /// <summary>
        /// Takes every collaborator as an interface so each stage can be replaced independently.
        /// All state for a single run lives in locals of ProcessAsync.
        /// </summary>
        public ProcessIncomingOrganizationData(
            IncomingOrganization incomingOrganization,
            IUpdateSourceOrganizationStatus updateSourceOrganizationStatus,
            ISyncOrganizationData syncOrganizationData,
            ICheckOrganizationIntegrity checkOrganizationIntegrity,
            IAddOrganization addOrganization,
            IDeleteOrganization deleteOrganization,
            IActiveAlertTopic organizationMovingAlertTopic)
        {
            mIncomingOrganization = incomingOrganization;
            mUpdateSourceOrganizationStatus = updateSourceOrganizationStatus;
            mSyncOrganizationData = syncOrganizationData;
            mCheckOrganizationIntegrity = checkOrganizationIntegrity;
            mAddOrganization = addOrganization;
            mDeleteOrganization = deleteOrganization;
            mOrganizationMovingAlertTopic = organizationMovingAlertTopic;
        }

        public async Task ProcessAsync(
            uint organizationId,
            string operationId,
            CancellationToken cancellationToken)
        {
            // Read sits outside the try, so a failing read reaches the caller with no alert and no
            // Errored status. The error paths need orgInfo to know which source URI to report to.
            IncomingOrganizationInfo orgInfo = mIncomingOrganization.Read(organizationId);

            try
            {
                // Storage credentials are looked up by source node name and reused for both the
                // sync and the integrity check.
                CredentialsCache.Credentials storageCredentials =
                    mIncomingOrganization.Credentials.GetCredentials(orgInfo.SourceNodeName);

                // Checked before the first status update so a run cancelled while queued never
                // reports Syncing. The OperationCanceledException goes through the general catch
                // and ends as Errored.
                cancellationToken.ThrowIfCancellationRequested();

                // The positional true fills the same slot that the error paths pass by name as
                // cancelOnConnectivityLost: false.
                await mUpdateSourceOrganizationStatus.UpdateAsync(
                    organizationId,
                    orgInfo.SourceNodeUri,
                    IncomingOrganizationInfo.IncomingStatus.Syncing,
                    outgoingOrganizationErrors: null,
                    true,
                    cancellationToken);

                // Only the sync receives the operation id; the integrity check below is called
                // without it.
                await mSyncOrganizationData.SyncAsync(
                    organizationId,
                    operationId,
                    orgInfo.SourceNodeName,
                    storageCredentials,
                    cancellationToken);

                await mUpdateSourceOrganizationStatus.UpdateAsync(
                   organizationId,
                   orgInfo.SourceNodeUri,
                   IncomingOrganizationInfo.IncomingStatus.CheckingIntegrity,
                   outgoingOrganizationErrors: null,
                   true,
                   cancellationToken);

                // If this throws OrganizationNotCorrectlySyncedException, the first catch reports
                // the missing blob count. The organization has not been added yet at that point,
                // so nothing needs removing.
                await mCheckOrganizationIntegrity.CheckAsync(
                   organizationId,
                   orgInfo.SourceNodeName,
                   storageCredentials,
                   cancellationToken);

                // Passes CancellationToken.None, so once the integrity check has finished, a late
                // cancellation cannot stop the source from being told the data is Synced.
                await mUpdateSourceOrganizationStatus.UpdateAsync(
                   organizationId,
                   orgInfo.SourceNodeUri,
                   IncomingOrganizationInfo.IncomingStatus.Synced,
                   outgoingOrganizationErrors: null,
                   true,
                   CancellationToken.None);

                // Only a Move registers the organization here, as a cloud organization, and only
                // after the Synced status was sent. Other goals stop once the data is synced.
                if (orgInfo.Goal == QueuedOrganizationGoal.Move)
                {
                    mAddOrganization.Add(
                        organizationId,
                        orgInfo.OrganizationName,
                        orgInfo.UnityOrganizationId,
                        Organizations.Type.cloud);
                }
            }
            catch (OrganizationNotCorrectlySyncedException ex)
            {
                // Sums missing blobs over all inner exceptions. For example, two inner exceptions
                // with 3 and 5 missing blobs give 8.
                int notSyncedBlobsCount = ex.InnerExceptions.Select(e => e.MissingBlobs.Count).Sum();
                const string BLOBS_ERROR_ALERT_MSG =
                    "There was an error processing incoming organization data for organization {0}: " +
                    "{1} blobs failed to sync.";
                mOrganizationMovingAlertTopic.Error(BLOBS_ERROR_ALERT_MSG, organizationId, notSyncedBlobsCount);

                // Sent with cancelOnConnectivityLost false and CancellationToken.None so the
                // Errored status is still attempted after a cancellation. This catch neither
                // rethrows nor deletes the organization, so the caller sees ProcessAsync complete
                // normally.
                await mUpdateSourceOrganizationStatus.UpdateAsync(
                    organizationId,
                    orgInfo.SourceNodeUri,
                    IncomingOrganizationInfo.IncomingStatus.Errored,
                    $"{notSyncedBlobsCount} blobs failed to sync. Please retry the operation to sync the organization.",
                    cancelOnConnectivityLost: false,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                const string ORGS_ERROR_ALERT_MSG =
                    "There was an error processing incoming organization data for organization {0}: {1}";
                // Any other failure lands here. That includes cancellation, an unsupported storage
                // provider, and a failure of the Synced update or of Add.
                mOrganizationMovingAlertTopic.Error(ORGS_ERROR_ALERT_MSG, organizationId, ex.Message);

                if (orgInfo.Goal == QueuedOrganizationGoal.Move)
                {
                    // For a Move, the local organization entry is deleted by id whether or not Add
                    // had already run before the failure.
                    mDeleteOrganization.DeleteByOrganizationId(organizationId);
                }

                await mUpdateSourceOrganizationStatus.UpdateAsync(
                    organizationId,
                    orgInfo.SourceNodeUri,
                    IncomingOrganizationInfo.IncomingStatus.Errored,
                    ex.Message,
                    cancelOnConnectivityLost: false,
                    CancellationToken.None);

                // Rethrows after reporting so the caller still sees the original exception. If the
                // Errored update itself throws, that exception propagates instead.
                throw;
            }
        }

        /// <summary>
        /// Copies an organization's data from the source node's storage; ProcessAsync awaits it
        /// before the integrity check.
        /// </summary>
        public interface ISyncOrganizationData
        {
            Task SyncAsync(
                uint orgId,
                string operationId,
                string sourceNodeName,
                CredentialsCache.Credentials storageCredentials,
                CancellationToken cancellationToken);
        }

        /// <summary>
        /// Verifies the synced data against the source storage; ProcessAsync awaits it after the
        /// sync and before reporting Synced.
        /// </summary>
        public interface ICheckOrganizationIntegrity
        {
            Task CheckAsync(
                uint orgId,
                string sourceNodeName,
                CredentialsCache.Credentials storageCredentials,
                CancellationToken cancellationToken);
        }

        /// <summary>
        /// Production sync: translates the credentials into a SyncRequest and runs the filesystem
        /// datalayer's sync object for the organization.
        /// </summary>
        class SyncOrganizationData : ISyncOrganizationData
        {
            async Task ISyncOrganizationData.SyncAsync(
                uint orgId,
                string operationId,
                string sourceNodeName,
                CredentialsCache.Credentials storageCredentials,
                CancellationToken cancellationToken)
            {
                SyncRequest.StorageProvider syncProvider;
                // Only Google and Azure credentials map to a SyncRequest provider. Any other
                // provider throws InvalidOperationException before a request is built, which
                // ProcessAsync handles in its general catch.
                switch (storageCredentials.Provider)
                {
                    case CredentialsCache.Credentials.StorageProvider.Google:
                        syncProvider = SyncRequest.StorageProvider.Google;
                        break;
                    case CredentialsCache.Credentials.StorageProvider.Azure:
                        syncProvider = SyncRequest.StorageProvider.Azure;
                        break;
                    default:
                        throw new InvalidOperationException(
                            "Only Google and Azure are supported at the moment");
                }

                SyncRequest request = new SyncRequest
                {
                    Provider = syncProvider,
                    SourceNodeName = sourceNodeName,
                    ServerId = storageCredentials.ServerId,
                    BucketName = storageCredentials.BucketName,
                    Base64Credentials = storageCredentials.Base64Credentials,
                    OperationId = operationId,
                };

                // The datalayer sync object is disposed by the using block once SyncAsync
                // completes or throws.
                using (var syncOrganizationData = Codice.CM.Data.Datalayer.Fs().GetSyncOrganizationData(
                      orgId, request))
                {
                    await syncOrganizationData.SyncAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Uses the same provider mapping and request as the sync, minus the operation id, but runs
        /// the datalayer's integrity check instead.
        /// </summary>
        class CheckOrganizationIntegrity : ICheckOrganizationIntegrity
        {
            async Task ICheckOrganizationIntegrity.CheckAsync(
                uint orgId,
                string sourceNodeName,
                CredentialsCache.Credentials storageCredentials,
                CancellationToken cancellationToken)
            {
                SyncRequest.StorageProvider syncProvider;
                // Mirrors the sync mapping: only Google and Azure are accepted; anything else
                // throws InvalidOperationException.
                switch (storageCredentials.Provider)
                {
                    case CredentialsCache.Credentials.StorageProvider.Google:
                        syncProvider = SyncRequest.StorageProvider.Google;
                        break;
                    case CredentialsCache.Credentials.StorageProvider.Azure:
                        syncProvider = SyncRequest.StorageProvider.Azure;
                        break;
                    default:
                        throw new InvalidOperationException(
                            "Only Google and Azure are supported at the moment");
                }

                SyncRequest request = new SyncRequest
                {
                    Provider = syncProvider,
                    SourceNodeName = sourceNodeName,
                    ServerId = storageCredentials.ServerId,
                    BucketName = storageCredentials.BucketName,
                    Base64Credentials = storageCredentials.Base64Credentials,
                };

                using (var checkOrganizationIntegrity = Codice.CM.Data.Datalayer.Fs().GetCheckOrganizationIntegrity(
                       orgId, request))
                {
                    await checkOrganizationIntegrity.CheckIntegrityAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// All collaborators are set once in the constructor and never reassigned.
        /// </summary>
        readonly IncomingOrganization mIncomingOrganization;
        readonly IUpdateSourceOrganizationStatus mUpdateSourceOrganizationStatus;
        readonly ISyncOrganizationData mSyncOrganizationData;
        readonly ICheckOrganizationIntegrity mCheckOrganizationIntegrity;
        readonly IAddOrganization mAddOrganization;
        readonly IDeleteOrganization mDeleteOrganization;

        readonly IActiveAlertTopic mOrganizationMovingAlertTopic;
    }
}
