/*
 * Moves one organization's metadata off this node. ProcessAsync makes the organization read-only
 * and waits until the cloud write cache holds nothing pending for it. It then builds a
 * Brotli-compressed tar bundle in the temp folder, uploads it through the datalayer, and asks the
 * destination node over REST to enqueue the organization. A status history entry is written before
 * each stage. Every stage sits behind a nested interface so the constructor can take substitutes,
 * while Build wires the nested default classes. After a successful Move the organization stays
 * read-only; a Sync, a cancellation or an error lifts it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using log4net;
using ICSharpCode.SharpZipLib.Tar;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Data;
using Codice.CM.Server.Cloud.OrganizationMoving.Api;
using Codice.CM.Server.ReadOnly;
using Codice.CM.Server.Devops;
using Codice.Utils;
using DatalayerFs.Cloud;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    /// <summary>
    /// <para>
    /// Orchestration of the metadata processing for an organization (outgoing).
    /// </para>
    /// </summary>
    public sealed class ProcessOutgoingOrganizationMetadata
    {
        /// <summary>
        /// Wires the default stage implementations. The server's public name and web admin base URI
        /// are captured once and later sent to the destination node as the source of the move.
        /// </summary>
        public static ProcessOutgoingOrganizationMetadata Build(
            ServerConf serverConf,
            OutgoingOrganization outgoingOrganization,
            Organizations organizations,
            NetworkResilientHttpClient httpClient,
            IActiveAlertTopic organizationMovingAlertTopic)
        {
            ServerPublicAccessInfo serverPublicAccessInfo = serverConf.GetServerPublicAccessInfo();

            // The same Organizations instance is passed twice, serving both as the name lookup and
            // as the Unity org id lookup.
            return new ProcessOutgoingOrganizationMetadata(
                outgoingOrganization,
                organizations,
                organizations,
                new SetOrganizationReadOnlyMode(),
                new WaitForWriteCacheContentUploaded(),
                new UpdateOrganizationStatus(outgoingOrganization),
                new CreateMetadataBundle(),
                new UploadMetadataBundle(),
                new EnqueueOrganizationInDestinationNode(
                    new DestinationNodeRestClient(httpClient),
                    serverPublicAccessInfo.ServerName,
                    serverPublicAccessInfo.BuildWebAdminBaseUri().ToString()),
                organizationMovingAlertTopic);
        }

        /// <summary>
        /// Stores each collaborator as given, with no null checks. Tests or other hosts can replace
        /// any single stage here.
        /// </summary>
        public ProcessOutgoingOrganizationMetadata(
            OutgoingOrganization outgoingOrganization,
            IGetOrganizationName getOrganizationName,
            IGetOrganizationUnityOrgId getOrganizationUnityOrgId,
            ISetOrganizationReadOnlyMode setOrganizationReadOnlyMode,
            IWaitForWriteCacheContentUploaded waitForWriteCacheContentUploaded,
            IUpdateOrganizationStatus updateOrganizationStatus,
            ICreateMetadataBundle createMetadataBundle,
            IUploadMetadataBundle uploadMetadataBundle,
            IEnqueueOrganizationInDestinationNode enqueueOrganizationInDestinationNode,
            IActiveAlertTopic organizationMovingAlertTopic)
        {
            mOutgoingOrganization = outgoingOrganization;
            mGetOrganizationName = getOrganizationName;
            mGetOrganizationUnityOrgId = getOrganizationUnityOrgId;
            mSetOrganizationReadOnlyMode = setOrganizationReadOnlyMode;
            mWaitForWriteCacheContentUploaded = waitForWriteCacheContentUploaded;
            mUpdateOrganizationStatus = updateOrganizationStatus;
            mCreateMetadataBundle = createMetadataBundle;
            mUploadMetadataBundle = uploadMetadataBundle;
            mEnqueueOrganizationInDestinationNode = enqueueOrganizationInDestinationNode;
            mOrganizationMovingAlertTopic = organizationMovingAlertTopic;
        }

        /// <summary>
        /// Runs the stages strictly in order: read-only, wait for the write cache, bundle, upload,
        /// enqueue. Each later stage needs the earlier one's output: the bundle path feeds the
        /// upload, and the UploadResult feeds the enqueue request.
        /// </summary>
        public async Task ProcessAsync(
            uint organizationId,
            QueuedOrganizationGoal goal,
            CancellationToken cancellationToken = default)
        {
            // Stays empty until the bundle has been created, so the catch block only tries to
            // delete a file once one can exist.
            string bundleZipPath = string.Empty;

            // Called before the try block. If enabling throws, for example because read-only mode
            // is already on for another reason, neither catch nor finally runs and no Errored
            // status is written.
            mSetOrganizationReadOnlyMode.EnableForOrganization(organizationId);
            try
            {
                OutgoingOrganizationInfo outgoingOrganizationInfo = mOutgoingOrganization.Read(organizationId);

                // The wait can end quietly when the token is cancelled before a check, so the
                // explicit throw below is what actually stops the process on cancellation.
                await mWaitForWriteCacheContentUploaded.WaitForOrganizationAsync(organizationId, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // failOnError is true, so a failure to write this history entry aborts the whole
                // process through the catch block.
                mUpdateOrganizationStatus.Update(organizationId, OutgoingOrganizationInfo.OutgoingStatus.CreatingBundle, null, true);

                // The id read back from the stored outgoing record is used here, not the
                // organizationId parameter.
                bundleZipPath = mCreateMetadataBundle.CreateForOrganization(outgoingOrganizationInfo.OrganizationId, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                mUpdateOrganizationStatus.Update(organizationId, OutgoingOrganizationInfo.OutgoingStatus.UploadingBundle, null, true);

                UploadResult uploadResult = await mUploadMetadataBundle.UploadForOrganizationAsync(
                    outgoingOrganizationInfo.OrganizationId,
                    bundleZipPath,
                    cancellationToken);

                // Deletes the bundle before the cancellation check, so a cancel at this point does
                // not leave the file behind. If the upload throws, the catch block deletes it
                // instead.
                File.Delete(bundleZipPath);
                cancellationToken.ThrowIfCancellationRequested();

                mUpdateOrganizationStatus.Update(organizationId, OutgoingOrganizationInfo.OutgoingStatus.EnqueuingDestination, null, true);

                // The Unity organization id and the name are resolved through static Organizations
                // helpers, using the injected lookups.
                await mEnqueueOrganizationInDestinationNode.EnqueueAsync(
                    outgoingOrganizationInfo.OrganizationId,
                    Organizations.GetOrganizationUnityOrganizationId(mGetOrganizationUnityOrgId, outgoingOrganizationInfo.OrganizationId),
                    Organizations.GetOrganizationNameFromId(mGetOrganizationName, outgoingOrganizationInfo.OrganizationId),
                    outgoingOrganizationInfo.DestinationNodeUri,
                    outgoingOrganizationInfo.Goal,
                    uploadResult,
                    cancellationToken);

                // This is the final status on success. For a Move, read-only mode is deliberately
                // left on here.
                mUpdateOrganizationStatus.Update(organizationId, OutgoingOrganizationInfo.OutgoingStatus.EnqueuedDestination, null, true);
            }
            catch (Exception ex)
            {
                // Lifting read-only mode first lets the organization accept writes again even if
                // the alert or the status write below throws.
                mSetOrganizationReadOnlyMode.DisableForOrganization(organizationId);

                mOrganizationMovingAlertTopic.Error(
                    "There was an error processing outgoing organization metadata for organization {0}: {1}",
                    organizationId, ex.Message);

                // failOnError is false here, so a failure to record Errored is only logged and
                // cannot replace the original exception.
                mUpdateOrganizationStatus.Update(organizationId, OutgoingOrganizationInfo.OutgoingStatus.Errored, ex.Message, false);

                if (!string.IsNullOrEmpty(bundleZipPath)
                    && File.Exists(bundleZipPath))
                {
                    File.Delete(bundleZipPath);
                }

                // A bare rethrow keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                // Also runs after the catch block, so on a cancelled or Sync run that fails,
                // DisableForOrganization is called a second time.
                if (cancellationToken.IsCancellationRequested
                    || goal == QueuedOrganizationGoal.Sync)
                {
                    mSetOrganizationReadOnlyMode.DisableForOrganization(organizationId);
                }
            }
        }

        /// <summary>
        /// Describes where the uploaded bundle lives and the credentials needed to read it. It is
        /// passed unchanged into the enqueue request for the destination node.
        /// </summary>
        public sealed class UploadResult
        {
            /// <summary>
            /// Mirrors the datalayer's provider enum name for name. Both the upload stage and the
            /// enqueue stage translate it with a switch that throws on any other value.
            /// </summary>
            public enum StorageProvider
            {
                Google = 0,
                Azure = 1,
                Amazon = 2,
                Tencent = 3,
            }

            public string BucketName { get; init; }
            public string ServerId { get; init; }
            public string BlobKey { get; init; }
            public StorageProvider Provider { get; init; }
            public string Base64Credentials { get; init; }
        }

        public interface ISetOrganizationReadOnlyMode
        {
            void EnableForOrganization(uint orgId);
            void DisableForOrganization(uint orgId);
        }

        public interface IWaitForWriteCacheContentUploaded
        {
            Task WaitForOrganizationAsync(uint orgId, CancellationToken cancellationToken);
        }

        public interface IUpdateOrganizationStatus
        {
            /// <summary>
            /// When failOnError is false, a failed history write is logged and swallowed instead of
            /// thrown.
            /// </summary>
            void Update(
                uint orgId,
                OutgoingOrganizationInfo.OutgoingStatus newStatus,
                string message,
                bool failOnError);
        }

        public interface ICreateMetadataBundle
        {
            /// <summary>
            /// Returns the path of the finished bundle file; the caller owns it and must delete it.
            /// </summary>
            string CreateForOrganization(uint orgId, CancellationToken cancellationToken);
        }

        public interface IUploadMetadataBundle
        {
            Task<UploadResult> UploadForOrganizationAsync(
                uint orgId,
                string bundlePath,
                CancellationToken cancellationToken);
        }

        public interface IEnqueueOrganizationInDestinationNode
        {
            Task EnqueueAsync(
                uint organizationId,
                string unityOrganizationId,
                string organizationName,
                string destinationNodeUri,
                QueuedOrganizationGoal goal,
                UploadResult metadataBundleUploadResult,
                CancellationToken cancellationToken);
        }

        readonly OutgoingOrganization mOutgoingOrganization;
        readonly IGetOrganizationName mGetOrganizationName;
        readonly IGetOrganizationUnityOrgId mGetOrganizationUnityOrgId;
        readonly ISetOrganizationReadOnlyMode mSetOrganizationReadOnlyMode;
        readonly IWaitForWriteCacheContentUploaded mWaitForWriteCacheContentUploaded;
        readonly IUpdateOrganizationStatus mUpdateOrganizationStatus;
        readonly ICreateMetadataBundle mCreateMetadataBundle;
        readonly IUploadMetadataBundle mUploadMetadataBundle;
        readonly IEnqueueOrganizationInDestinationNode mEnqueueOrganizationInDestinationNode;
        readonly IActiveAlertTopic mOrganizationMovingAlertTopic;

        /// <summary>
        /// A single static logger shared by the nested stage classes.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger(
            typeof(ProcessOutgoingOrganizationMetadata).Name);

        /// <summary>
        /// Both operations are no-ops when OrganizationReadOnlyMode.GetIfConfigured returns null,
        /// so on such a node the move runs without read-only protection.
        /// </summary>
        class SetOrganizationReadOnlyMode : ISetOrganizationReadOnlyMode
        {
            void ISetOrganizationReadOnlyMode.EnableForOrganization(uint orgId)
            {
                OrganizationReadOnlyMode organizationReadOnlyMode = OrganizationReadOnlyMode.GetIfConfigured();

                if (organizationReadOnlyMode == null)
                {
                    return;
                }

                // Three outcomes. If read-only is off, it is turned on with reason Migration. If
                // it is already on for Migration, the call succeeds unchanged, so a rerun can
                // proceed. Any other reason throws.
                if (!organizationReadOnlyMode.IsReadonlyModeEnabled(orgId, out ReadonlyReason readonlyReason))
                {
                    // GetIfConfigured is queried again here, and the null-conditional call means a
                    // null result simply skips enabling.
                    OrganizationReadOnlyMode.GetIfConfigured()?.Enable(
                        orgId, ReadonlyReason.Migration, mGetActiveCalls, mGetRunningInstances);

                    return;
                }

                if (readonlyReason == ReadonlyReason.Migration)
                {
                    return;
                }

                throw new Exception(
                    string.Format(
                        "Read-only mode is already enabled for org '{0}' with reason '{1}'",
                        orgId,
                        readonlyReason));
            }

            void ISetOrganizationReadOnlyMode.DisableForOrganization(uint orgId)
            {
                // Only clears the Migration reason, so read-only mode set for another reason is
                // left in place.
                OrganizationReadOnlyMode.GetIfConfigured()?.Disable(orgId, ReadonlyReason.Migration);
            }

            /// <summary>
            /// Created once per instance and handed to Enable on every call.
            /// </summary>
            readonly OrganizationReadOnlyMode.IGetActiveCalls mGetActiveCalls = new GetActiveCalls();
            readonly WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances = new GetRunningInstances();
        }

        /// <summary>
        /// Polls once per second until the datalayer reports no pending cloud write cache content
        /// for the organization.
        /// </summary>
        class WaitForWriteCacheContentUploaded : IWaitForWriteCacheContentUploaded
        {
            async Task IWaitForWriteCacheContentUploaded.WaitForOrganizationAsync(
                uint orgId, CancellationToken cancellationToken)
            {
                // Returns without throwing if the token is already cancelled when checked. A
                // cancel during the delay below instead throws TaskCanceledException.
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (!Datalayer.Fs().HasPendingContentInCloudWriteCache(orgId))
                    {
                        return;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                }
            }
        }

        /// <summary>
        /// A status change is an appended history entry holding the status, the current UTC time
        /// and an optional message. Nothing is overwritten.
        /// </summary>
        class UpdateOrganizationStatus : IUpdateOrganizationStatus
        {
            internal UpdateOrganizationStatus(OutgoingOrganization outgoingOrganization)
            {
                mOutgoingOrganization = outgoingOrganization;
            }

            void IUpdateOrganizationStatus.Update(
                uint orgId,
                OutgoingOrganizationInfo.OutgoingStatus newStatus,
                string message,
                bool failOnError)
            {
                try
                {
                    mOutgoingOrganization.AddHistory(orgId, new OutgoingOrganizationInfo.OutgoingHistoryEntry
                    {
                        Status = newStatus,
                        UtcTimestamp = DateTime.UtcNow,
                        Message = message
                    });
                }
                catch (Exception ex)
                {
                    // Rethrowing keeps the caller's flow; otherwise the failure is only logged,
                    // with the stack trace at debug level.
                    if (failOnError)
                    {
                        throw;
                    }

                    mLog.ErrorFormat(
                        "Failed to update status for organization {0}: {1}",
                        orgId,
                        ex.Message);

                    mLog.DebugFormat(
                        "StackTrace:{0}{1}",
                        Environment.NewLine,
                        ex.StackTrace);
                }
            }

            readonly OutgoingOrganization mOutgoingOrganization;
        }

        class CreateMetadataBundle : ICreateMetadataBundle
        {
            string ICreateMetadataBundle.CreateForOrganization(uint orgId, CancellationToken cancellationToken)
            {
                // Paths depend only on the organization id. For org 42 they are the temp folder
                // plus outgoing-org_42 for the staging directory and outgoing-org_42.tar.br for
                // the bundle, so two runs for the same org share files.
                string bundleDirectoryPath = GetBundleDirectoryPath(orgId);
                string bundleZipPath = GetBundleZipPath(orgId);

                try
                {
                    SetupBundleContents(orgId, bundleDirectoryPath, cancellationToken);
                    ZipBundleContents(bundleDirectoryPath, bundleZipPath, cancellationToken);
                    return bundleZipPath;
                }
                finally
                {
                    // The staging directory is removed whether zipping succeeded or threw. Only
                    // the archive is returned.
                    SafeDeleteDirectory(bundleDirectoryPath);
                }
            }

            /// <summary>
            /// Staging layout is jet/&lt;orgFolder&gt; for datalayer metadata and
            /// cloudconfig/&lt;orgFolder&gt; for the config copy. Devops data, when present, goes
            /// to cloudconfig/&lt;orgFolder&gt;/devops/&lt;orgFolder&gt;.
            /// </summary>
            static void SetupBundleContents(uint orgId, string bundleDirectoryPath, CancellationToken cancellationToken)
            {
                // Clears leftovers from an earlier run for the same org so stale files never enter
                // the bundle.
                if (Directory.Exists(bundleDirectoryPath))
                {
                    Directory.Delete(bundleDirectoryPath, true);
                }

                Directory.CreateDirectory(bundleDirectoryPath);

                string orgFolder = OrganizationFolder.Get(orgId);

                string bundleJetOrgPath = Path.Combine(bundleDirectoryPath, "jet", orgFolder);
                string bundleCloudConfigOrgPath = Path.Combine(bundleDirectoryPath, "cloudconfig", orgFolder);

                Directory.CreateDirectory(bundleJetOrgPath);
                Directory.CreateDirectory(bundleCloudConfigOrgPath);

                Datalayer.Fs().GetProcessOrgMetadataForOrgMoving().CopyFromJetToBundle(
                    orgId, bundleJetOrgPath, cancellationToken);

                string srcCloudConfigOrgFolder = CloudConfigFolder.GetCloudConfigFolderForOrganization(orgId);

                // A missing cloud config folder is fatal, while a missing devops folder below is
                // simply skipped.
                if (!Directory.Exists(srcCloudConfigOrgFolder))
                {
                    throw new InvalidOperationException("Organization cloud config folder not found");
                }

                CopyDirectoryRecurse.Copy(srcCloudConfigOrgFolder, bundleCloudConfigOrgPath, cancellationToken);

                string srcDevopsOrgFolder = DevopsOrganizationPath.Get(orgId, DevopsStoragePath.Get());

                if (!Directory.Exists(srcDevopsOrgFolder))
                {
                    return;
                }

                string bundleDevopsStoragePath = Path.Combine(bundleCloudConfigOrgPath, "devops", orgFolder);

                Directory.CreateDirectory(bundleDevopsStoragePath);

                CopyDirectoryRecurse.Copy(srcDevopsOrgFolder, bundleDevopsStoragePath, cancellationToken);
            }

            /// <summary>
            /// Writes a tar stream through Brotli at the Fastest level into the file. The using
            /// declarations dispose the tar archive, Brotli stream and file stream in reverse order
            /// when the method ends.
            /// </summary>
            static void ZipBundleContents(
                string sourceDirectoryPath,
                string destinationZipPath,
                CancellationToken cancellationToken)
            {
                // Replaces any bundle left from an earlier run for the same org.
                if (File.Exists(destinationZipPath))
                {
                    File.Delete(destinationZipPath);
                }

                using FileStream fileStream = File.Create(destinationZipPath);
                using System.IO.Compression.BrotliStream compressionStream = new(
                    fileStream, System.IO.Compression.CompressionLevel.Fastest);

                using TarArchive tarArchive = TarArchive.CreateOutputTarArchive(compressionStream);
                tarArchive.RootPath = sourceDirectoryPath;
                AddDirectoryFilesToTar(tarArchive, sourceDirectoryPath, cancellationToken);
                tarArchive.Close();

                return;

                static void AddDirectoryFilesToTar(
                    TarArchive tarArchive,
                    string directoryPath,
                    CancellationToken cancellationToken)
                {
                    // Entry names are cut relative to the staging directory's parent. With temp
                    // folder /tmp, the staging directory is /tmp/outgoing-org_42 and dirName is
                    // /tmp. Skipping its 4 characters plus the separator turns
                    // /tmp/outgoing-org_42/jet/x/a into outgoing-org_42/jet/x/a.
                    string dirName = Path.GetDirectoryName(directoryPath);

                    // An explicit stack walks the tree depth first without recursion. Each
                    // directory entry is written before its files.
                    var directoryPendingMoveToTar = new Stack<string>();
                    directoryPendingMoveToTar.Push(directoryPath);

                    while (directoryPendingMoveToTar.Count > 0)
                    {
                        // Cancellation is checked once per directory and once per file, so a
                        // cancel stops the archive between entries.
                        cancellationToken.ThrowIfCancellationRequested();

                        string dirToProcess = directoryPendingMoveToTar.Pop();

                        var currentDirTarEntry = TarEntry.CreateEntryFromFile(dirToProcess);
                        currentDirTarEntry.Name = dirToProcess[(dirName.Length + 1)..];
                        // Written without recursion because subdirectories are pushed onto the
                        // stack and get their own entries later.
                        tarArchive.WriteEntry(currentDirTarEntry, false);

                        string[] files = Directory.GetFiles(dirToProcess);

                        foreach (string filePath in files)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            var entry = TarEntry.CreateEntryFromFile(filePath);
                            entry.Name = filePath[(dirName.Length + 1)..];

                            tarArchive.WriteEntry(entry, true);
                        }

                        string[] directories = Directory.GetDirectories(dirToProcess);

                        foreach (string directory in directories)
                        {
                            directoryPendingMoveToTar.Push(directory);
                        }
                    }
                }
            }

            /// <summary>
            /// Logs instead of throwing, so a cleanup failure inside the finally block cannot hide
            /// the bundle path or the original exception.
            /// </summary>
            static void SafeDeleteDirectory(string directoryPath)
            {
                try
                {
                    Directory.Delete(directoryPath, true);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Could not delete directory {0}: {1}",
                        directoryPath,
                        ex.Message);
                }
            }

            static string GetBundleZipPath(uint orgId)
            {
                return Path.Combine(Path.GetTempPath(), $"outgoing-org_{orgId}.tar.br");
            }

            static string GetBundleDirectoryPath(uint orgId)
            {
                return Path.Combine(Path.GetTempPath(), $"outgoing-org_{orgId}");
            }
        }

        /// <summary>
        /// Delegates the upload to the datalayer for the organization and converts its result into
        /// this class's UploadResult.
        /// </summary>
        class UploadMetadataBundle : IUploadMetadataBundle
        {
            async Task<UploadResult> IUploadMetadataBundle.UploadForOrganizationAsync(
                uint orgId,
                string bundlePath,
                CancellationToken cancellationToken)
            {
                var datalayerUploadMetadataBundle = Datalayer.Fs().GetUploadMetadataBundle(orgId);

                DatalayerFs.OrganizationMoving.UploadResult datalayerUploadResult = await datalayerUploadMetadataBundle.UploadAsync(
                    bundlePath,
                    cancellationToken);

                // An unknown provider throws InvalidOperationException, which ProcessAsync turns
                // into the Errored status.
                return new UploadResult
                {
                    BucketName = datalayerUploadResult.BucketName,
                    ServerId = datalayerUploadResult.ServerId,
                    BlobKey = datalayerUploadResult.BlobKey,
                    Provider = datalayerUploadResult.Provider switch
                    {
                        DatalayerFs.OrganizationMoving.UploadResult.StorageProvider.Google =>
                            UploadResult.StorageProvider.Google,
                        DatalayerFs.OrganizationMoving.UploadResult.StorageProvider.Azure =>
                            UploadResult.StorageProvider.Azure,
                        DatalayerFs.OrganizationMoving.UploadResult.StorageProvider.Amazon =>
                            UploadResult.StorageProvider.Amazon,
                        DatalayerFs.OrganizationMoving.UploadResult.StorageProvider.Tencent =>
                            UploadResult.StorageProvider.Tencent,
                        _ => throw new InvalidOperationException("Unknown storage provider"),
                    },
                    Base64Credentials = datalayerUploadResult.Base64Credentials
                };
            }
        }

        /// <summary>
        /// Builds a MoveOrganizationInRequest from the organization data, this node's identity and
        /// the upload result, then posts it to the destination node.
        /// </summary>
        class EnqueueOrganizationInDestinationNode : IEnqueueOrganizationInDestinationNode
        {
            internal EnqueueOrganizationInDestinationNode(
                DestinationNodeRestClient restClient,
                string sourceNodeName,
                string sourceNodeUri)
            {
                mRestClient = restClient;
                mSourceNodeName = sourceNodeName;
                mSourceNodeUri = sourceNodeUri;
            }

            async Task IEnqueueOrganizationInDestinationNode.EnqueueAsync(
                uint organizationId,
                string unityOrganizationId,
                string organizationName,
                string destinationNodeUri,
                QueuedOrganizationGoal goal,
                UploadResult metadataBundleUploadResult,
                CancellationToken cancellationToken)
            {
                // The goal and provider enums are translated name for name. Any other value throws
                // before a request is sent.
                MoveOrganizationInRequest enqueueOrganizationRequest = new()
                {
                    OrganizationId = organizationId,
                    UnityOrganizationId = unityOrganizationId,
                    OrganizationName = organizationName,
                    SourceNodeName = mSourceNodeName,
                    SourceNodeUri = mSourceNodeUri,
                    Goal = goal switch
                    {
                        QueuedOrganizationGoal.Sync => MoveOrganizationInRequest.MoveInGoal.Sync,
                        QueuedOrganizationGoal.Move => MoveOrganizationInRequest.MoveInGoal.Move,
                        _ => throw new InvalidOperationException("Unknown goal"),
                    },
                    MetadataBundleBlobKey = metadataBundleUploadResult.BlobKey,
                    Storage = new MoveOrganizationInRequest.StorageData
                    {
                        Provider = metadataBundleUploadResult.Provider switch
                        {
                            UploadResult.StorageProvider.Google =>
                                MoveOrganizationInRequest.StorageData.StorageProvider.Google,
                            UploadResult.StorageProvider.Azure =>
                                MoveOrganizationInRequest.StorageData.StorageProvider.Azure,
                            UploadResult.StorageProvider.Amazon =>
                                MoveOrganizationInRequest.StorageData.StorageProvider.Amazon,
                            UploadResult.StorageProvider.Tencent =>
                                MoveOrganizationInRequest.StorageData.StorageProvider.Tencent,
                            _ => throw new InvalidOperationException("Unknown storage provider"),
                        },
                        Base64Credentials = metadataBundleUploadResult.Base64Credentials,
                        BucketName = metadataBundleUploadResult.BucketName,
                        ServerId = metadataBundleUploadResult.ServerId,
                    },
                };

                (ErrorResponse, HttpStatusCode) enqueueOrganizationResponse = await mRestClient.EnqueueOrganizationAsync(
                    destinationNodeUri,
                    enqueueOrganizationRequest,
                    cancellationToken);

                (ErrorResponse, HttpStatusCode) result = enqueueOrganizationResponse;
                ErrorResponse errorResponse = result.Item1;
                HttpStatusCode statusCode = result.Item2;

                // Only 201 Created counts as success; any other status code, 200 included, falls
                // through to the error path.
                if (statusCode == HttpStatusCode.Created)
                {
                    return;
                }

                // The fallbacks cover an error response with no body, or a body without error
                // details.
                string errorCode = errorResponse?.Error?.ErrorCode ?? "Unknown code";
                string errorMessage = errorResponse?.Error?.Message ?? "No message";

                mLog.ErrorFormat("Could not enqueue organization in destination node. HTTP Status code: {0}, Error Code: {1}, Error Message: {2}",
                    statusCode,
                    errorCode,
                    errorMessage);

                // The exception carries the code and message so ProcessAsync can record them in
                // the Errored history entry.
                throw new Exception("Could not enqueue organization in destination node: " + errorCode + " / " + errorMessage);
            }

            /// <summary>
            /// The source node name and URI are fixed when the instance is built and reused for
            /// every request.
            /// </summary>
            readonly DestinationNodeRestClient mRestClient;
            readonly string mSourceNodeName;
            readonly string mSourceNodeUri;
        }
    }
}
