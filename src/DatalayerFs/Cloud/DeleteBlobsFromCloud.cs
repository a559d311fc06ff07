/*
 * Cloud blob delete requests for organizations, repositories and revision batches are saved as
 * files under a base directory and then carried out by a background thread. Each new request is
 * written to disk before it is queued in memory, and a startup thread scans the directory tree to
 * queue requests left over from earlier runs. The delete thread and both enqueue paths share one
 * queue and one finished flag, both guarded by mSyncLock. A request's file or folder is removed
 * only after its cloud delete succeeds, so anything that fails or never runs is still on disk for
 * the next start. Instances come only from StartNew, which starts both threads, and Stop ends the
 * delete loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;

using DatalayerFs.Serializers.Workspaces;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// The on-disk layout is base/orgFolder/organization for organization deletes and
    /// base/orgFolder/repFolder/repository for repository deletes. Revision deletes go in
    /// base/orgFolder/repFolder/guid, which holds the revision ids in binary form.
    /// </summary>
    internal class DeleteBlobsFromCloud :
        IDeleteOrganizationBlobs,
        IDeleteRepositoryBlobs,
        IDeleteRevisionBlobs
    {
        /// <summary>
        /// The scan thread and the delete thread are both background threads, so neither keeps the
        /// process alive. The delete thread is created in the constructor and only started here.
        /// </summary>
        internal static DeleteBlobsFromCloud StartNew(
            string requestsBasePath,
            IDeleteFromCloud deleteFromCloud,
            IActiveAlertTopic activeAlertTopic)
        {
            DeleteBlobsFromCloud result = new DeleteBlobsFromCloud(
                requestsBasePath, deleteFromCloud, activeAlertTopic);

            Thread thread = new Thread(result.EnqueueRequestsOnDisk);
            thread.Name = "EnqueueDeleteBlobRequests";
            thread.IsBackground = true;
            thread.Start();

            result.mDeleteThread.Start();

            return result;
        }

        /// <summary>
        /// Setting the flag and pulsing under the lock wakes a delete thread blocked in
        /// Monitor.Wait so it can see the flag and leave its loop. Join waits at most timeout, so
        /// Stop can return while a cloud call is still running. Requests still queued keep their
        /// files on disk and are picked up again by the next StartNew scan.
        /// </summary>
        internal void Stop(TimeSpan timeout)
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                Monitor.PulseAll(mSyncLock);
            }

            mDeleteThread.Join(timeout);
        }

        /// <summary>
        /// Organization and repository requests use a fixed file name, so asking twice for the same
        /// target reuses one file path but queues two requests.
        /// </summary>
        void IDeleteOrganizationBlobs.DeleteOrganization(uint orgId)
        {
            DeleteRequest request = DeleteRequest.DeleteOrganization(ORGANIZATION_FILE, orgId);
            EnqueueDeleteRequest(request);
        }

        void IDeleteRepositoryBlobs.DeleteRepository(uint orgId, RepId repId)
        {
            DeleteRequest request = DeleteRequest.DeleteRepository(REPOSITORY_FILE, orgId, repId);
            EnqueueDeleteRequest(request);
        }

        /// <summary>
        /// Each revision batch gets a fresh GUID name, so several batches for one repository sit
        /// side by side as separate files. The startup scan relies on parsing that name back as a
        /// GUID.
        /// </summary>
        void IDeleteRevisionBlobs.DeleteRevisions(
            uint orgId, RepId repId, List<long> revIds)
        {
            DeleteRequest request = DeleteRequest.DeleteRevisions(
                Guid.NewGuid().ToString(), orgId, repId, revIds);
            EnqueueDeleteRequest(request);
        }

        /// <summary>
        /// This runs on the caller's thread with no request file and no retry. Any exception from
        /// the cloud call reaches the caller, and the deleted byte count is subtracted from the
        /// partial usage only on success.
        /// </summary>
        void IDeleteRevisionBlobs.DeleteRevisionsImmediately(
            uint orgId, RepId repId, List<long> revIds)
        {
            ulong usage = mDeleteFromCloud.Revisions(orgId, repId, revIds);
            ServerPartialUsage.RemoveDataBytes(orgId, repId, usage);
        }

        private DeleteBlobsFromCloud(
            string requestsBasePath,
            IDeleteFromCloud deleteFromCloud,
            IActiveAlertTopic activeAlertTopic)
        {
            // Resolving to a full path now keeps every request path built later absolute.
            mRequestsBasePath = Path.GetFullPath(requestsBasePath);
            mDeleteFromCloud = deleteFromCloud;
            mActiveAlertTopic = activeAlertTopic;
            mDeleteThread = new Thread(DeletePending);
            mDeleteThread.Name = "DeleteBlobsFromCloud";
            mDeleteThread.IsBackground = true;
        }

        /// <summary>
        /// The file is written before the finished check, so a request made after Stop is not
        /// queued but stays persisted for the next start. If the write throws, nothing is queued
        /// and the exception reaches the caller.
        /// </summary>
        private void EnqueueDeleteRequest(DeleteRequest request)
        {
            WriteRequestToFile(request, mRequestsBasePath);

            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;

                mPendingRequests.Enqueue(request);
                Monitor.PulseAll(mSyncLock);
            }
        }

        /// <summary>
        /// This runs once at startup and walks base, then organization folders, then repository
        /// folders. An organization marker queues one organization request and skips that
        /// organization's repository folders. A repository marker likewise skips the revision files
        /// in its folder. Any exception aborts the rest of the scan and is only logged.
        /// </summary>
        private void EnqueueRequestsOnDisk()
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(mRequestsBasePath);

                if (!directory.Exists)
                {
                    string message = string.Format(
                        "Delete requests directory doesn't exist: '{0}'",
                        mRequestsBasePath);
                    mLog.ErrorFormat(message);
                    return;
                }

                // On a multi-instance server, this waits up to the configured minutes until this
                // is the only running instance. If others are still running, the files on disk are
                // left alone because they may belong to them.
                if (ServerConf.Get().IsMultiInstanceServer() &&
                    !WaitForSingleRunningInstance.TryWait(
                        TimeSpan.FromMinutes(MAX_WAIT_FOR_SINGLE_INSTANCE_MINUTES),
                        new GetRunningInstances(),
                        CancellationToken.None))
                {
                    mLog.WarnFormat(
                        "Another instance is still running after {0} minutes. " +
                        "Won't delete the existing requests on disk as they belong to the other instance(s)",
                        MAX_WAIT_FOR_SINGLE_INSTANCE_MINUTES);
                    return;
                }

                DirectoryInfo[] organizationDirectories = directory.GetDirectories();
                foreach (DirectoryInfo organizationDirectory in organizationDirectories)
                {
                    uint orgId;
                    // Folders whose names don't parse as an organization folder are ignored.
                    if (!OrganizationFolder.TryParse(organizationDirectory.Name, out orgId))
                        continue;

                    FileInfo organizationFile =
                        organizationDirectory.GetFiles(ORGANIZATION_FILE).FirstOrDefault();
                    if (organizationFile != null)
                    {
                        lock (mSyncLock)
                        {
                            if (mbIsFinished)
                                return;

                            // The request reuses the file's own name, so the later cleanup targets
                            // the same path.
                            DeleteRequest organizationRequest = DeleteRequest.DeleteOrganization(
                                organizationFile.Name, orgId);
                            mPendingRequests.Enqueue(organizationRequest);
                            Monitor.PulseAll(mSyncLock);
                            // This continue moves on to the next organization folder, and the lock
                            // is released as the block is left.
                            continue;
                        }
                    }

                    DirectoryInfo[] repositoriesDirectories =
                        organizationDirectory.GetDirectories();
                    foreach (DirectoryInfo repositoryDirectory in repositoriesDirectories)
                    {
                        RepId repId;
                        if (!RepositoryFolder.TryParse(repositoryDirectory.Name, out repId))
                            continue;

                        FileInfo repositoryFile =
                            repositoryDirectory.GetFiles(REPOSITORY_FILE).FirstOrDefault();
                        if (repositoryFile != null)
                        {
                            lock (mSyncLock)
                            {
                                if (mbIsFinished)
                                    return;

                                DeleteRequest repositoryRequest = DeleteRequest.DeleteRepository(
                                    repositoryFile.Name, orgId, repId);
                                mPendingRequests.Enqueue(repositoryRequest);
                                Monitor.PulseAll(mSyncLock);
                                continue;
                            }
                        }

                        // All files are listed here, but the repository marker has already been
                        // handled, so any other file is treated as a revision request.
                        FileInfo[] requestFiles = repositoryDirectory.GetFiles();
                        foreach (FileInfo requestFile in requestFiles)
                        {
                            List<long> revisions;
                            Guid requestGuid;
                            if (!Guid.TryParse(requestFile.Name, out requestGuid))
                            {
                                mLog.WarnFormat(
                                    "Invalid delete request file name: {0}",
                                    requestFile.FullName);
                                continue;
                            }

                            // A malformed file raises an alert and stays on disk, because it is
                            // never queued and so never deleted.
                            if (!TryReadRevisionIdsFromFile(requestFile.FullName, out revisions))
                            {
                                mActiveAlertTopic.Warning(
                                    "Malformed delete request file: " + requestFile.FullName);
                                continue;
                            }

                            lock (mSyncLock)
                            {
                                if (mbIsFinished)
                                    return;

                                DeleteRequest request = DeleteRequest.DeleteRevisions(
                                    requestFile.Name, orgId, repId, revisions);
                                mPendingRequests.Enqueue(request);
                                Monitor.PulseAll(mSyncLock);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error enqueuing the delete requests on disk: {0}",
                    ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// This loop is the only consumer of mPendingRequests. Monitor.Wait releases the lock while
        /// the thread sleeps, and after each wake the loop checks the flag and the queue again.
        /// Cloud work runs outside the lock so enqueuers are not blocked during slow deletes. A
        /// failed request goes back to the tail of the queue, and if it is the only one left it is
        /// retried at once.
        /// </summary>
        private void DeletePending()
        {
            while (true)
            {
                DeleteRequest request;
                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        break;

                    if (mPendingRequests.Count == 0)
                    {
                        Monitor.Wait(mSyncLock);
                        continue;
                    }

                    request = mPendingRequests.Dequeue();
                }

                try
                {
                    // The organization test comes first because organization requests carry
                    // RepId.Invalid. Requests with a null RevIds are repository requests, and all
                    // others are revision batches.
                    if (request.IsDeleteOrganizationRequest)
                    {
                        DeletePendingOrganization(
                            request, mDeleteFromCloud, mRequestsBasePath);
                    }
                    else if (request.IsDeleteRepositoryRequest)
                    {
                        DeletePendingRepository(
                            request, mDeleteFromCloud, mRequestsBasePath);
                    }
                    else
                    {
                        DeletePendingRevisions(
                            request, mDeleteFromCloud, mRequestsBasePath);
                    }
                }
                catch (Exception)
                {
                    // The handler has already logged the failure details before rethrowing.
                    mLog.Warn("Delete request cannot be processed, it will be enqueued again for processing");

                    lock (mSyncLock)
                    {
                        if (mbIsFinished)
                            break;

                        mPendingRequests.Enqueue(request);
                    }
                }
            }
        }

        /// <summary>
        /// When the cloud delete fails, the exception is rethrown so DeletePending queues the
        /// request again, and the request directory stays in place.
        /// </summary>
        private static void DeletePendingOrganization(
            DeleteRequest request, IDeleteFromCloud deleteFromCloud, string requestsBasePath)
        {
            int startTime = Environment.TickCount;
            try
            {
                deleteFromCloud.Organization(request.OrgId);
                mLog.InfoFormat("Successfully deleted Cloud blobs for org [{0}] in {1} ms.",
                    request.OrgId,
                    Environment.TickCount - startTime);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was an error deleting org [{0}] after {1} ms: {2}",
                    request.OrgId,
                    Environment.TickCount - startTime,
                    ex.Message);
                mLog.DebugFormat(
                    "StackTrace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                throw;
            }

            // The directory delete is recursive, so it also removes any repository or revision
            // request files queued under this organization.
            TryDeleteRequestDirectory(request, requestsBasePath);
        }

        /// <summary>
        /// Revision data is deleted first and backups second, each timed on its own. If the backup
        /// delete throws, a retry repeats the revision data delete too. Unlike revision deletes,
        /// the byte counts here are only logged and not subtracted from partial usage.
        /// </summary>
        private static void DeletePendingRepository(
            DeleteRequest request, IDeleteFromCloud deleteFromCloud, string requestsBasePath)
        {
            int startTime = Environment.TickCount;
            try
            {
                ulong usage = deleteFromCloud.RepositoryRevisionData(request.OrgId, request.RepId);
                mLog.InfoFormat("Successfully deleted Cloud blobs for org [{0}] ; Rep [{1}] in {2} ms. Total deleted: {3} bytes",
                    request.OrgId, request.RepId, Environment.TickCount - startTime, usage);

                startTime = Environment.TickCount;
                ulong backUpUsage = deleteFromCloud.RepositoryBackups(request.OrgId, request.RepId);
                mLog.InfoFormat("Successfully deleted Cloud backups for org [{0}] ; Rep [{1}] in {2} ms. Total deleted: {3} bytes",
                    request.OrgId, request.RepId, Environment.TickCount - startTime, backUpUsage);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was an error deleting org [{0}] ; Rep [{1}] after {2} ms: {3}",
                    request.OrgId,
                    request.RepId,
                    Environment.TickCount - startTime,
                    ex.Message);
                mLog.DebugFormat(
                    "StackTrace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                throw;
            }

            // This removes the repository folder along with any revision request files still
            // waiting in it.
            TryDeleteRequestDirectory(request, requestsBasePath);
        }

        /// <summary>
        /// Revision ids are sent in batches of up to DELETE_BLOB_REQUEST_MAX_SIZE. A batch is sent
        /// when it is full or when the last id has been added, so 12000 ids go as batches of 5000,
        /// 5000 and 2000. An empty RevIds makes no cloud call, and the file is still deleted. If a
        /// later batch fails, the earlier ones are already deleted and subtracted, and the retry
        /// sends the whole list again.
        /// </summary>
        private static void DeletePendingRevisions(
            DeleteRequest request, IDeleteFromCloud deleteFromCloud, string requestsBasePath)
        {
            int startTime = Environment.TickCount;

            try
            {
                // Capping the capacity avoids allocating space for 5000 entries when a request is
                // small.
                List<long> revisionsToProcess = new List<long>(Math.Min(
                    DELETE_BLOB_REQUEST_MAX_SIZE, request.RevIds.Count));

                int deletedRevisionsCount = 0;
                foreach (long revisionId in request.RevIds)
                {
                    revisionsToProcess.Add(revisionId);
                    deletedRevisionsCount++;

                    if (revisionsToProcess.Count < DELETE_BLOB_REQUEST_MAX_SIZE &&
                        deletedRevisionsCount < request.RevIds.Count)
                    {
                        continue;
                    }

                    ulong usage = deleteFromCloud.Revisions(request.OrgId, request.RepId, revisionsToProcess);
                    ServerPartialUsage.RemoveDataBytes(request.OrgId, request.RepId, usage);
                    
                    if (usage > 0)
                    {
                        mLog.InfoFormat(
                            "Successfully deleted Cloud blobs for org [{0}] ; Rep [{1}] ({2} revisions) " +
                            "in {3}ms. Total deleted: {4} bytes",
                            request.OrgId,
                            request.RepId,
                            revisionsToProcess.Count,
                            Environment.TickCount - startTime,
                            usage);
                    }

                    // Resetting the timer makes each batch's log report its own duration.
                    startTime = Environment.TickCount;

                    // The same list object is cleared and refilled, so every batch call receives
                    // the same instance.
                    revisionsToProcess.Clear();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was an error deleting org [{0}] ; Rep [{1}] ({2} revisions) after {3} ms: {4}",
                    request.OrgId,
                    request.RepId,
                    request.RevIds.Count,
                    Environment.TickCount - startTime,
                    ex.Message);
                mLog.DebugFormat(
                    "StackTrace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                throw;
            }

            // Only the file is removed, because other revision requests and the repository marker
            // may share this folder.
            TryDeleteRequestFile(request, requestsBasePath);
        }

        /// <summary>
        /// The parent of the request path is the organization folder for organization requests and
        /// the repository folder for repository requests. Failures are only logged, so a folder
        /// left behind is rescanned on the next start and its delete runs again.
        /// </summary>
        private static void TryDeleteRequestDirectory(DeleteRequest request, string requestsBasePath)
        {
            string requestFile = GetDeleteRequestPath(request, requestsBasePath);
            string requestPath = Path.GetDirectoryName(requestFile);
            try
            {
                Directory.Delete(requestPath, true);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Cannot delete request path '{0}'. Error: {1}",
                    requestPath, ex.Message);
            }
        }

        /// <summary>
        /// If the file cannot be deleted, it stays on disk and the revision delete is repeated on
        /// the next start.
        /// </summary>
        private static void TryDeleteRequestFile(DeleteRequest request, string requestsBasePath)
        {
            string requestFile = GetDeleteRequestPath(request, requestsBasePath);

            try
            {
                File.Delete(requestFile);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Cannot delete request file '{0}'. Error: {1}",
                    requestFile, ex.Message);
            }
        }

        /// <summary>
        /// Missing parent folders are created first. Revision requests store their ids, while
        /// organization and repository requests are empty marker files whose existence alone
        /// records the request.
        /// </summary>
        private static void WriteRequestToFile(DeleteRequest request, string requestsBasePath)
        {
            string destinationFile = GetDeleteRequestPath(
                request, requestsBasePath);
            string destinationPath = Path.GetDirectoryName(destinationFile);
            if (!Directory.Exists(destinationPath))
                Directory.CreateDirectory(destinationPath);

            if (request.IsDeleteRevisionsRequest)
            {
                WriteRevisionIdsToFile(destinationFile, request.RevIds);
                return;
            }

            CreateEmptyFile(destinationFile);
        }

        private static void CreateEmptyFile(string filePath)
        {
            // File.Create truncates an existing file, and disposing the stream at once releases
            // the handle.
            File.Create(filePath).Dispose();
        }

        /// <summary>
        /// For example, an organization request maps to base/orgFolder/organization and a revision
        /// request maps to base/orgFolder/repFolder/guid.
        /// </summary>
        private static string GetDeleteRequestPath(DeleteRequest request, string requestsBasePath)
        {
            string orgFolder = Path.Combine(
                requestsBasePath,
                OrganizationFolder.Get(request.OrgId));
            if (request.IsDeleteOrganizationRequest)
            {
                return Path.Combine(orgFolder, request.RequestFileName);
            }

            string repFolder = Path.Combine(
                orgFolder,
                RepositoryFolder.Get(request.RepId));
            return Path.Combine(repFolder, request.RequestFileName);
        }

        /// <summary>
        /// The format is an Int32 count followed by each id as an Int64, read back in the same
        /// order by TryReadRevisionIdsFromFile. FileMode.Create overwrites any existing file.
        /// </summary>
        private static void WriteRevisionIdsToFile(string filePath, List<long> revIds)
        {
            using (FileStream fileStream = new FileStream(
                       filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                PlasticBinaryWriter writer = new(fileStream);
                writer.WriteInt32(revIds.Count);
                foreach (long revId in revIds)
                {
                    writer.WriteInt64(revId);
                }
            }
        }

        /// <summary>
        /// Any exception, such as a truncated file or a negative count rejected by the List
        /// constructor, is logged and yields false with a null result. Bytes after the last
        /// expected id are ignored.
        /// </summary>
        private static bool TryReadRevisionIdsFromFile(string filePath, out List<long> result)
        {
            try
            {
                using (FileStream fileStream = new FileStream(
                           filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    PlasticBinaryReader reader = new(fileStream);
                    int count = reader.ReadInt32();
                    result = new List<long>(count);
                    for (int i = 0; i < count; i++)
                    {
                        result.Add(reader.ReadInt64());
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Malformed request file '{0}': {1}",
                    filePath, ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                result = null;
                return false;
            }
        }

        /// <summary>
        /// This class calls only the synchronous members of this interface.
        /// </summary>
        public interface IDeleteFromCloud
        {
            ulong Revisions(uint orgId, RepId repId, List<long> revIds);
            Task<ulong> RevisionsAsync(uint orgId, RepId repId, List<long> revIds, CancellationToken cancellationToken);
            void Organization(uint orgId);
            ulong RepositoryRevisionData(uint orgId, RepId repId);
            Task<ulong> RepositoryRevisionDataAsync(uint orgId, RepId repId, CancellationToken cancellationToken);
            ulong RepositoryBackups(uint orgId, RepId repId);
        }

        /// <summary>
        /// The request kind comes from the mix of fields: RepId.Invalid means organization, a valid
        /// RepId with null RevIds means repository, and a non-null RevIds means revisions. The
        /// factories are the only way to build these combinations. RevIds keeps the caller's list
        /// reference rather than a copy.
        /// </summary>
        internal class DeleteRequest
        {
            internal readonly string RequestFileName;
            internal readonly uint OrgId;
            internal readonly RepId RepId;
            internal readonly List<long> RevIds;

            public static DeleteRequest DeleteOrganization(
                string requestFileName, uint orgId)
            {
                return new DeleteRequest(requestFileName, orgId, RepId.Invalid, null);
            }

            public static DeleteRequest DeleteRepository(
                string requestFileName, uint orgId, RepId repId)
            {
                return new DeleteRequest(requestFileName, orgId, repId, null);
            }

            public static DeleteRequest DeleteRevisions(
                string requestFileName, uint orgId, RepId repId, List<long> revIds)
            {
                return new DeleteRequest(requestFileName, orgId, repId, revIds);
            }

            public bool IsDeleteOrganizationRequest
            {
                get
                {
                    return RepId.Equals(RepId.Invalid);
                }
            }

            public bool IsDeleteRepositoryRequest
            {
                get
                {
                    return !RepId.Equals(RepId.Invalid) && RevIds == null;
                }
            }

            public bool IsDeleteRevisionsRequest
            {
                get { return RevIds != null; }
            }

            private DeleteRequest(
                string requestFileName, uint orgId, RepId repId, List<long> revIds)
            {
                RequestFileName = requestFileName;
                OrgId = orgId;
                RepId = repId;
                RevIds = revIds;
            }
        }

        const string ORGANIZATION_FILE = "organization";
        const string REPOSITORY_FILE = "repository";
        const int MAX_WAIT_FOR_SINGLE_INSTANCE_MINUTES = 5;
        /// <summary>
        /// This is the largest number of revision ids sent to the cloud in one Revisions call.
        /// </summary>
        const int DELETE_BLOB_REQUEST_MAX_SIZE = 5000;
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        readonly string mRequestsBasePath;
        readonly IDeleteFromCloud mDeleteFromCloud;
        readonly IActiveAlertTopic mActiveAlertTopic;
        /// <summary>
        /// This object guards mPendingRequests and mbIsFinished and is also the monitor used for
        /// Wait and PulseAll.
        /// </summary>
        readonly object mSyncLock = new object();
        readonly Queue<DeleteRequest> mPendingRequests = new Queue<DeleteRequest>();
        readonly Thread mDeleteThread;
        /// <summary>
        /// Stop sets this flag, and both threads check it under the lock before queueing or
        /// dequeuing.
        /// </summary>
        volatile bool mbIsFinished;
    }
}
