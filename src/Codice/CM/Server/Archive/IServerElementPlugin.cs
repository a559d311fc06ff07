/*
 * Restores an archived cloud organization from a zip in a Google Cloud Storage bucket and reports
 * the outcome over HTTP. UnarchiveOrganization.Unarchive first validates the Jet (Fs)
 * configuration. It then downloads the zip into the storage base directory, extracts it there,
 * deletes the zip and plugs the organization in. Plugging gives the archived repositories fresh
 * ids in the repository files, directories and usage data, registers the organization under its
 * old id and strips the git-repo-sync attribute. Every return path of Unarchive calls
 * NotifyCallback.Notify, which POSTs a JSON result only to a callback on the same scheme and
 * server as the configured security endpoint. Downloading and notifying both retry up to five
 * times with growing sleeps on the calling thread, so one call can block for minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using Codice.LogWrapper;
using Newtonsoft.Json;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Responses;

namespace Codice.CM.Server.Archive
{
    /// <summary>
    /// Sends an operation result to a callback URI as a JSON POST carrying a security token. When a
    /// precondition fails it only logs and returns without sending anything.
    /// </summary>
    internal static class NotifyCallback
    {
        /// <summary>
        /// Preconditions are checked in this order: a non-empty callbackUri, a security config
        /// entry in server.conf, and a callback that resolves onto the configured endpoint's
        /// server. The outcome is only logged; nothing is returned to the caller.
        /// </summary>
        internal static void Notify(
            uint orgId,
            string callbackUri,
            bool bOperationSucceded,
            string operationMessage)
        {
            // An empty callback is logged at debug level, not as an error.
            if (string.IsNullOrEmpty(callbackUri))
            {
                mLog.DebugFormat(
                    "No callback URI was specified for org [{0}]",
                    orgId);
                return;
            }

            string securityConfig = ServerConf.Get().GetSecurityConfig();

            if (string.IsNullOrEmpty(securityConfig))
            {
                mLog.Error("No cloud-endpoint.example endpoint provider in server.conf file.");
                return;
            }

            // The parsed info supplies both the base Uri the callback is resolved against and the
            // token put in the request header.
            CloudProvider.CloudSecurityInfo securityInfo =
                CloudProvider.CloudSecurityInfo.Parse(securityConfig);

            // The method returns here before any request is built, so the token is only ever sent
            // to the endpoint's own server.
            if (!IsOnEndpointServer(securityInfo.Uri, callbackUri))
            {
                mLog.ErrorFormat(
                    "The callback URI [{0}] for org [{1}] does not point to the endpoint provider.",
                    callbackUri, orgId);
                return;
            }

            mLog.InfoFormat(
                "Issuing archive operation callback notification for org [{0}] to [{1}]. " +
                "Archiving operation result was the following: [Success: {2}, Message: {3}]",
                orgId, callbackUri, bOperationSucceded, operationMessage);

            // Each try ends the loop only when the response body parses as success. An exception,
            // an empty body or a body with an error code all count as a failed try.
            for (short i = 1; i <= MAX_RETRIES; i++)
            {
                // This is declared outside the try so the catch can log the built request's path,
                // or the raw callback string when building itself threw.
                WebRequest request = null;

                try
                {
                    // BuildRequest writes the body as part of building, so every try gets a
                    // freshly built and written request.
                    request = BuildRequest(
                        securityInfo.Token,
                        securityInfo.Uri,
                        callbackUri,
                        bOperationSucceded,
                        operationMessage);

                    // GetResponse sends the body already written. An HTTP error status surfaces as
                    // a WebException caught below, so only non-error responses reach the JSON
                    // check.
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string responseJson = reader.ReadToEnd();
                        ErrorResponse errorResponse = null;

                        // A body that isn't valid JSON makes the deserializer throw, which is
                        // handled like any other failed try.
                        if (IsSuccessfulResponse(responseJson, out errorResponse))
                        {
                            mLog.DebugFormat(
                                "Try {0}: Issuing callback notification for org [{1}] to [{2}] OK",
                                i, orgId, request.RequestUri.AbsolutePath);
                            break;
                        }

                        mLog.ErrorFormat(
                            "Try {0}: Unexpected response on callback notification for org [{1}] " +
                            "to [{2}]: {3}",
                            i, orgId, request.RequestUri.AbsolutePath,
                            GetErrorResponseMessage(errorResponse));
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Try {0}: Error on callback notification for org [{1}] to [{2}]: {3}",
                        i, orgId,
                        request != null ? request.RequestUri.AbsolutePath : callbackUri,
                        ex.Message);
                }

                // After failed try i the thread sleeps i × 30 s, giving waits of 30, 60, 90, 120
                // and 150 s across the five tries.
                Thread.Sleep(i * WAIT_TIME_BETWEEN_RETRIES_MILLIS);
            }
        }

        /// <summary>
        /// Resolves callbackUri against baseUri and compares scheme, host and port, ignoring case.
        /// A relative callback such as "/orgs/7/done" takes the endpoint's own scheme and host and
        /// matches. An absolute callback naming another host keeps that host and fails.
        /// </summary>
        static bool IsOnEndpointServer(Uri baseUri, string callbackUri)
        {
            Uri target = new Uri(baseUri, callbackUri);

            return Uri.Compare(
                target, baseUri,
                UriComponents.SchemeAndServer,
                UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// A null or empty body, or JSON that deserializes to null, counts as failure. Otherwise
        /// success means either no Error object or an Error with an empty ErrorCode. The parsed
        /// object goes out so the caller can log its error fields.
        /// </summary>
        static bool IsSuccessfulResponse(string json, out ErrorResponse plasticResponse)
        {
            if (string.IsNullOrEmpty(json))
            {
                plasticResponse = null;
                return false;
            }

            plasticResponse = JsonConvert.DeserializeObject<ErrorResponse>(json);

            if (plasticResponse == null)
                return false;

            return plasticResponse.Error == null ||
                string.IsNullOrEmpty(plasticResponse.Error.ErrorCode);
        }

        /// <summary>
        /// Returns an empty string when nothing was parsed, for example for an empty body.
        /// </summary>
        static string GetErrorResponseMessage(ErrorResponse plasticResponse)
        {
            if (plasticResponse == null || plasticResponse.Error == null)
                return string.Empty;

            return string.Format(
                "Error code {0}, Message {1}",
                plasticResponse.Error.ErrorCode,
                plasticResponse.Error.Message);
        }

        /// <summary>
        /// Builds the POST and writes its body at once, so the returned request is ready for
        /// GetResponse. On success the body is an ErrorResponse with no Error. On failure Error
        /// holds the operation message and the code "ApiError", the same shape IsSuccessfulResponse
        /// reads back.
        /// </summary>
        static WebRequest BuildRequest(
            string authToken,
            Uri baseUri,
            string callbackUri,
            bool bOperationSucceded,
            string operationMessage)
        {
            WebRequest request = WebRequest.Create(new Uri(baseUri, callbackUri));
            request.Headers.Add(HEADER_NAME, authToken);
            request.ContentType = "application/json";
            request.Method = "POST";
            // The timeout applies to GetRequestStream and GetResponse on this request.
            request.Timeout = REQUEST_TIMEOUT_MILLISECONDS;

            ErrorResponse body = new ErrorResponse();

            if (!bOperationSucceded)
            {
                body.Error = new ErrorResponse.ErrorFields();
                body.Error.Message = operationMessage;
                body.Error.ErrorCode = "ApiError";
            }

            // ContentLength is the UTF-8 byte count, not the string length, and is set before the
            // request stream is opened.
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            request.ContentLength = data.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }

            return request;
        }

        /// <summary>
        /// These are the try count and the base wait for notifications; the wait is multiplied by
        /// the try number.
        /// </summary>
        private const short MAX_RETRIES = 5;
        private const int WAIT_TIME_BETWEEN_RETRIES_MILLIS = 30000;
        private const int REQUEST_TIMEOUT_MILLISECONDS = 10000;
        /// <summary>
        /// This is the name of the header that carries the token from the server's security
        /// configuration.
        /// </summary>
        private const string HEADER_NAME = "PlasticSCM-Cloud-Key";

        private static readonly ILog mLog = LogManager.GetLogger("ArchiveOrg");
    }

    /// <summary>
    /// Drives the restore of an archived organization. Each step returns an UnarchiveOrgResult, and
    /// the first failure is logged, sent to the callback and returned.
    /// </summary>
    internal static class UnarchiveOrganization
    {
        /// <summary>
        /// The steps run in a fixed order because each uses the previous one's output: config
        /// check, download, unzip, delete zip, plug. A failure while plugging removes the extracted
        /// organization folder inside PlugOrganization. The callback is notified before every
        /// return, and since Notify can wait minutes across retries, so can this method.
        /// </summary>
        internal static UnarchiveOrgResult Unarchive(
            uint orgId,
            string organizationName,
            string callbackUri,
            DatalayerFs.Cloud.StoreReposToMigrateBlobsFromCollab storeReposToMigrateBlobsFromCollab)
        {
            // A null datalayer is not rejected here; CheckArchivingValidConfig turns it into a
            // failed result.
            DatalayerFs.FsDatalayer datalayer = Codice.CM.Data.Datalayer.Fs();
            DatalayerFs.FsConf fsConf =
                DatalayerFs.FsConfParser.ParseFile(ServerConf.Get().GetFsConfFilePath(), DatalayerFs.DefaultJetStorageDirectoryPath.Get());

            UnarchiveOrgResult result =
                CheckArchivingValidConfig(datalayer, fsConf, organizationName);

            if (!result.Success)
            {
                NotifyCallback.Notify(orgId, callbackUri, result.Success, result.Message);
                return result;
            }

            // The zip is downloaded into, and extracted under, this storage base directory.
            // PlugOrganization later reads the organization folder from under the same tree.
            DatalayerFs.StorageFilePaths storageFilePaths = new(
                fsConf.BasePath,
                fsConf.BlobsPath,
                fsConf.Prefix,
                fsConf.Suffix);

            string jetBasePath = storageFilePaths.GetBaseDirectory();
            // The bucket object and the local file share one name: the organization folder name
            // plus ".zip".
            string filename = BuildZipFileNameFromOrgId(orgId);
            string downloadedZipFilePath = Path.Combine(jetBasePath, filename);

            result = DownloadArchivedOrganizationWithRetries(
                fsConf.CloudPrivateKeyFile_Google,
                fsConf.CloudBucketForArchivingOrgs_Google,
                filename,
                downloadedZipFilePath,
                fsConf.CloudBaseUri);

            if (!result.Success)
            {
                mLog.ErrorFormat(
                    "Could not unarchive org. '{0}': {1}",
                    orgId, result.Message);

                NotifyCallback.Notify(orgId, callbackUri, result.Success, result.Message);
                return result;
            }

            result = UnzipArchivedOrgFile(downloadedZipFilePath, jetBasePath);
            if (!result.Success)
            {
                mLog.ErrorFormat(
                    "Could not unarchive org. '{0}': {1}",
                    orgId, result.Message);

                NotifyCallback.Notify(orgId, callbackUri, result.Success, result.Message);
                return result;
            }

            // The zip is not needed after extraction; a failure to delete it is only logged.
            TryDeleteFile(downloadedZipFilePath);

            if (!result.Success)
            {
                mLog.ErrorFormat(
                    "Could not unarchive org. '{0}': {1}",
                    orgId, result.Message);

                NotifyCallback.Notify(orgId, callbackUri, result.Success, result.Message);
                return result;
            }

            // The plug result goes to the callback whether it succeeded or failed.
            result = PlugOrganization(orgId, organizationName,
                storageFilePaths, storeReposToMigrateBlobsFromCollab);

            if (!result.Success)
            {
                mLog.ErrorFormat("Could not unarchive org. '{0}': {1}", orgId, result.Message);
            }

            NotifyCallback.Notify(orgId, callbackUri, result.Success, result.Message);
            return result;
        }

        /// <summary>
        /// An immutable step outcome. Instances come only from Succeeded, with an empty message, or
        /// from Failed.
        /// </summary>
        internal class UnarchiveOrgResult
        {
            internal readonly bool Success;
            internal readonly string Message;

            public static UnarchiveOrgResult Succeeded()
            {
                return new UnarchiveOrgResult(true, string.Empty);
            }

            public static UnarchiveOrgResult Failed(string errorMessage)
            {
                return new UnarchiveOrgResult(false, errorMessage);
            }

            private UnarchiveOrgResult(
                bool success,
                string message)
            {
                Success = success;
                Message = message;
            }
        }

        /// <summary>
        /// Checks run in order, and the first failing one decides the message. They require a
        /// file-system datalayer, no existing organization with this name, a configured archive
        /// bucket, and a configured private key file that exists on disk.
        /// </summary>
        static UnarchiveOrgResult CheckArchivingValidConfig(
            DatalayerFs.FsDatalayer datalayer,
            DatalayerFs.FsConf fsConf,
            string organizationName)
        {
            if (datalayer == null)
                return UnarchiveOrgResult.Failed(
                    "Cannot unarchive organizations when not using a Jet backend");

            if (RegisterOrganization.Exists(organizationName))
                return UnarchiveOrgResult.Failed(string.Format(
                        "The organization '{0}' already exists", organizationName));

            if (string.IsNullOrEmpty(fsConf.CloudBucketForArchivingOrgs_Google))
                return UnarchiveOrgResult.Failed(
                    "The googlecloudarchivingorgsbucket key is not set in jet.conf.");

            if (string.IsNullOrEmpty(fsConf.CloudPrivateKeyFile_Google) ||
                !File.Exists(fsConf.CloudPrivateKeyFile_Google))
                return UnarchiveOrgResult.Failed(
                    "The googlecloudprivatekeyfile key is not set in jet.conf, or file does not exist.");

            return UnarchiveOrgResult.Succeeded();
        }

        /// <summary>
        /// Turns the extracted folder into a live organization. Repository ids are reissued,
        /// usage.dat is rewritten with the new ids to the organization's usage location, and the
        /// organization is registered under its original orgId. Any exception deletes the whole
        /// extracted organization folder and returns a failure.
        /// </summary>
        static UnarchiveOrgResult PlugOrganization(
            uint orgId,
            string organizationName,
            DatalayerFs.StorageFilePaths storageFilePaths,
            DatalayerFs.Cloud.StoreReposToMigrateBlobsFromCollab storeReposToMigrateBlobsFromCollab)
        {
            string sourceDirectory = storageFilePaths.GetOrganizationBasePath(orgId);
            string usageDat = Path.Combine(sourceDirectory, "usage.dat");
            string destinationFolder = Cloud.UsagePerRepositoryFile.GetFilePath(orgId);

            mLog.DebugFormat(
                "Plugging organization [{0}] with id [{1}] from source directory [{2}]",
                organizationName, orgId, sourceDirectory);

            try
            {
                // Ids are translated on disk first; the returned map then drives the usage
                // rewrite.
                Dictionary<uint, uint> repIdTranslation = UpdateRepIdsOnJet(orgId, storageFilePaths);

                Usage.OrganizationUsagePerRepository usage =
                    Cloud.UsagePerRepositoryFile.ReadOrganizationUsage(usageDat);

                UpdateRepIdsOnUsage(orgId, usage, repIdTranslation);

                Cloud.UsagePerRepositoryFile.WriteOrganizationUsage(usage, destinationFolder);

                // The source usage.dat is removed only after its translated copy has been written.
                TryDeleteFile(usageDat);

                RegisterOrganization.WithId(
                    orgId, organizationName,
                    string.Empty, Organizations.Type.cloud);

                // This runs after registration and catches and logs its errors internally.
                RemoveGitRepoSyncAttributeFromOrgRepositories(orgId, organizationName);
                return UnarchiveOrgResult.Succeeded();
            }
            catch (Exception ex)
            {
                TryDeleteOrganizationFolder(sourceDirectory);

                return UnarchiveOrgResult.Failed(
                    $"Unable to plug organization with id [{orgId}] and " +
                    $"name [{organizationName}] from directory " +
                    $"[{sourceDirectory}] : [{ex.Message}]");
            }
        }

        /// <summary>
        /// Gives each collected archived repository a new id from the live server's sequence and
        /// rewrites the organization's Jet files to match. In order it rewrites each repository's
        /// internal-info row, then its directory name, and last the repositories file rows. Returns
        /// the map from old id to new id.
        /// </summary>
        static Dictionary<uint, uint> UpdateRepIdsOnJet(
            uint orgId, DatalayerFs.StorageFilePaths storageFilePaths)
        {
            DatalayerFs.IMemoryMappedStorageFile repositoriesFile =
                DatalayerFs.MemoryMappedStorageFile.Build(
                    storageFilePaths.GetRepositoriesFile(orgId),
                    3,
                    50,
                    DatalayerFs.JetMode.Standard,
                    null,
                    DatalayerFs.Upgrades.UpgradeRepositoriesFile.Upgrades,
                    SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            // Only Available and Deleted repositories are collected, so only they get new ids.
            var reps = GetRepositoryIds(repositoriesFile);

            var dataQuery = Codice.CM.Data.Datalayer.Fs().GetRepositoryQuery();
            var repIdTranslation = new Dictionary<uint, uint>(reps.Count);

            foreach (Codice.CM.Common.RepId repId in reps)
            {
                uint newId;

                // The map is checked first so a repeated id maps to one new id instead of using up
                // two.
                if (!repIdTranslation.TryGetValue(repId.Id, out newId))
                {
                    newId = (uint)dataQuery.GetNextRepositoriesObjectId();
                    repIdTranslation[repId.Id] = newId;
                }

                var internalInfoFile =
                    DatalayerFs.LockedStorageFile.BuildUpgradingVersion(
                        storageFilePaths.GetRepositoryInternalInfoFile(orgId, repId),
                        3,
                        DatalayerFs.Upgrades.UpgradeRepositoriesFile.Upgrades,
                        SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                DatalayerFs.Serializers.RepositoryInternalInfoRow row =
                    DatalayerFs.Serializers.RepositoryInternalInfoReader.Read(
                        internalInfoFile);

                // Empty rows are left as they are instead of being written with the new id.
                if (!DatalayerFs.Serializers.RepositoryInternalInfoRow.IsEmpty(ref row))
                {
                    DatalayerFs.Serializers.RepositoryInternalInfoWriter.Write(
                        newId, row.DeprecatedModuleId, row.OwnerId, row.Guid,
                        row.Type,row.Name, internalInfoFile);
                }

                Codice.CM.Common.RepId newRepId = new(
                    newId, repId.DeprecatedModuleId);

                // Directories move in two passes through a ".arch" name because a new id can equal
                // an old id that hasn't moved yet. Example: old ids 1 and 2 get new ids 2 and 3.
                // Moving 1 straight to 2 would hit repository 2's existing directory. Instead 1
                // goes to 2.arch and 2 goes to 3.arch, and the second loop strips the suffix.
                Directory.Move(
                    storageFilePaths.GetRepositoryDirectory(orgId, repId),
                    storageFilePaths.GetRepositoryDirectory(orgId, newRepId) + ".arch");
            }

            foreach (Codice.CM.Common.RepId repId in reps)
            {
                Codice.CM.Common.RepId newRepId = new(
                    repIdTranslation[repId.Id], repId.DeprecatedModuleId);

                string repositoryDirectory =
                    storageFilePaths.GetRepositoryDirectory(orgId, newRepId);

                Directory.Move(repositoryDirectory + ".arch", repositoryDirectory);
            }

            // The repositories file is updated last, after every directory is in place under its
            // new id.
            DatalayerFs.Serializers.RepositoryWriter.UpdateRepIdsForCollabMigration(
                repIdTranslation, repositoriesFile);
            return repIdTranslation;
        }

        /// <summary>
        /// For each repository in the organization that has changeset 0 and a git-repo-sync
        /// attribute, deletes that attribute with DeleteAttributeFull. An error on one repository
        /// is logged and the loop goes on. An error listing repositories is logged and ends the
        /// method.
        /// </summary>
        static void RemoveGitRepoSyncAttributeFromOrgRepositories(
            uint orgId, string organizationName)
        {
            DatalayerFs.FsDatalayer datalayer = Codice.CM.Data.Datalayer.Fs();
            Codice.CM.Data.IDataQuery dataQuery = datalayer.GetDataQuery();
            Codice.CM.Data.IDataStore dataStore = datalayer.GetDataStore();
            Codice.CM.Data.IRepositoryQuery repositoriesQuery = datalayer.GetRepositoryQuery();

            try
            {
                List<Codice.CM.Common.RepId> repIds =
                    repositoriesQuery.GetRepIdList(orgId, null);
                foreach (Codice.CM.Common.RepId repId in repIds)
                {
                    try
                    {
                        Codice.CM.Common.ChangesetInfo cs = dataQuery.FindChangesetByNumber(
                            orgId, repId, 0, Codice.CM.Common.Constants.IMPLICIT_TRANSACTION);
                        // Repositories without a changeset 0 are skipped.
                        if (cs == null)
                            continue;
                        Codice.CM.Common.AttributeInfo attributeInfo = dataQuery
                            .GetAttributeInfo(orgId, repId, "git-repo-sync");
                        if (attributeInfo == null)
                            continue;
                        dataStore.DeleteAttributeFull(orgId, repId, attributeInfo.Id);
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat(
                            "There was an error removing attribute '{0}' from repository with " +
                            "ID '{1}' on organization '{2}': {3}",
                            "git-repo-sync", repId,
                            organizationName, ex.Message);

                        mLog.DebugFormat(
                            "StackTrace:{0}{1}",
                            Environment.NewLine, ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error removing attributes on organization '{0}': {1}",
                    organizationName, ex.Message);

                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// For each usage entry whose old repository id is in the map, swaps in the new id. When
        /// the root repository for that new id is a Project, it also stores that repository's GUID
        /// as the project id. Entries whose ids are not in the map keep their old ids.
        /// </summary>
        static void UpdateRepIdsOnUsage(
            uint orgId,
            Usage.OrganizationUsagePerRepository orgUsage,
            Dictionary<uint, uint> repIdTranslation)
        {
            for (int i = 0; i < orgUsage.RepositoryUsages.Count; i++)
            {
                Usage.RepositoryUsage usage = orgUsage.RepositoryUsages[i];
                uint newId;
                if (repIdTranslation.TryGetValue(usage.RepId.Id, out newId))
                {
                    usage.RepId = new Codice.CM.Common.RepId(newId, usage.RepId.DeprecatedModuleId);

                    Codice.CM.Common.RepositoryInfo rootRepInfo =
                        Codice.CM.Data.RepositoryQueryFactory.Get().GetRootRepositoryInfoForRepId(
                            orgId, usage.RepId);

                    if (rootRepInfo != null
                        && rootRepInfo.Type == Codice.CM.Common.RepositoryType.Project)
                    {
                        usage.SetProjectId(rootRepInfo.GUID);
                    }

                    // The entry is stored back by index so the list keeps the change even when the
                    // element was read as a copy.
                    orgUsage.RepositoryUsages[i] = usage;
                }
            }
        }

        /// <summary>
        /// Collects ids for rows in the Available or Deleted state; rows in any other state are
        /// left out.
        /// </summary>
        static List<Codice.CM.Common.RepId> GetRepositoryIds(
            DatalayerFs.IMemoryMappedStorageFile repositoriesFile)
        {
            var rows = DatalayerFs.Serializers.RepositoryReader.Read(
                new DatalayerFs.FindConditions.FindByRepositoryStates(
                    new DatalayerFs.Serializers.RepositoryState[]
                    {
                        DatalayerFs.Serializers.RepositoryState.Available,
                        DatalayerFs.Serializers.RepositoryState.Deleted,
                    }),
                repositoriesFile);

            var result = new List<Codice.CM.Common.RepId>(rows.Count);

            foreach (DatalayerFs.Serializers.RepositoryRow row in rows)
            {
                result.Add(new Codice.CM.Common.RepId(
                    row.Id, row.DeprecatedModuleId));
            }

            return result;
        }

        /// <summary>
        /// ExtractToDirectory throws if a file it would write already exists. Any exception becomes
        /// a failed result instead of propagating.
        /// </summary>
        static UnarchiveOrgResult UnzipArchivedOrgFile(
            String downloadedZipFilePath, string jetBasePath)
        {
            try
            {
                mLog.DebugFormat(
                    "Unzipping file [{0}] to [{1}]",
                    downloadedZipFilePath, jetBasePath);

                System.IO.Compression.ZipFile.ExtractToDirectory(
                    downloadedZipFilePath, jetBasePath);

                return UnarchiveOrgResult.Succeeded();
            }
            catch (Exception ex)
            {
                return UnarchiveOrgResult.Failed(
                    "Unable to unzip [" + downloadedZipFilePath + "] to " +
                    $"[{jetBasePath}] : [{ex.Message}]");
            }
        }

        /// <summary>
        /// A leftover zip at the target path is deleted first, and if that fails the method stops
        /// there. One storage client is shared across up to five download tries, and after failed
        /// try i the thread sleeps i × 30 s. The last try's failure is returned, and exceptions
        /// from building or disposing the client become a failed result.
        /// </summary>
        static UnarchiveOrgResult DownloadArchivedOrganizationWithRetries(
            string googlePrivateKeyFile,
            string googleArchivingBucketName,
            string zipFileName,
            string downloadedZipFilePath,
            string cloudBaseUri)
        {
            try
            {
                if (File.Exists(downloadedZipFilePath))
                    File.Delete(downloadedZipFilePath);
            }
            catch (Exception ex)
            {
                return UnarchiveOrgResult.Failed(
                    "The [" + downloadedZipFilePath + "] already existed and could not be deleted: " +
                    "[" + ex.Message + "]");
            }

            var credential =
                Google.Apis.Auth.OAuth2.GoogleCredential.FromFile(googlePrivateKeyFile);

            mLog.DebugFormat(
                "Downloading zip file from [{0}/{1}] to [{2}]",
                googleArchivingBucketName, zipFileName, downloadedZipFilePath);

            try
            {
                UnarchiveOrgResult result = null;
                using (var client = DatalayerFs.Cloud.Google.GoogleConstants.BuildStorageClient(credential, cloudBaseUri))
                {
                    for (short i = 1; i <= MAX_RETRIES; i++)
                    {
                        result = DownloadArchivedOrganization(
                            i, client, googleArchivingBucketName, zipFileName, downloadedZipFilePath);
                        if (result.Success)
                            return result;

                        System.Threading.Thread.Sleep(i * WAIT_TIME_BETWEEN_RETRIES_MILLIS);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                return UnarchiveOrgResult.Failed(
                    string.Format(
                        "Unable to download zip file name [{0}] from Google Bucket [{1}] " +
                        "to [{2}]. Error: [{3}].",
                        zipFileName, googleArchivingBucketName,
                        downloadedZipFilePath, ex.Message));
            }
        }

        /// <summary>
        /// File.Create creates or truncates the target on every try, so bytes left by an earlier
        /// failed try are discarded. DownloadValidationMode.Never turns off hash validation of the
        /// download. Download errors come back as a failed result tagged with the try number. An
        /// exception from File.Create itself reaches the retry method's catch and ends the retries.
        /// </summary>
        static UnarchiveOrgResult DownloadArchivedOrganization(
            short retryNum,
            Google.Cloud.Storage.V1.StorageClient client,
            string googleArchivingBucketName,
            string zipFileName ,
            string downloadedZipFilePath)
        {
            Google.Cloud.Storage.V1.DownloadObjectOptions optionsBucket =
                new()
                {
                    DownloadValidationMode = Google.Cloud.Storage.V1.DownloadValidationMode.Never
                };

            using (FileStream zipFile = File.Create(downloadedZipFilePath))
            {
                try
                {
                    client.DownloadObject(
                        googleArchivingBucketName, zipFileName, zipFile, optionsBucket);

                    return UnarchiveOrgResult.Succeeded();
                }
                catch (Exception ex)
                {
                    return UnarchiveOrgResult.Failed(
                        string.Format(
                            "Download retry {0}: Error:{1}",
                            retryNum, ex.Message));
                }
            }
        }

        static string BuildZipFileNameFromOrgId(uint orgId)
        {
            return DatalayerFs.Cloud.OrganizationFolder.Get(orgId) + ".zip";
        }

        /// <summary>
        /// Logs instead of throwing; File.Delete does not treat a missing file as an error.
        /// </summary>
        static void TryDeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not delete file '{0}': {1}",
                    filePath, ex.Message);
            }
        }

        /// <summary>
        /// Deletes the folder and everything under it, logging instead of throwing.
        /// </summary>
        static void TryDeleteOrganizationFolder(string orgFolderPath)
        {
            try
            {
                Directory.Delete(orgFolderPath, true);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not delete organization folder '{0}': {1}",
                    orgFolderPath, ex.Message);
            }
        }

        /// <summary>
        /// These are the try count and base wait for downloads, matching NotifyCallback's.
        /// </summary>
        private const short MAX_RETRIES = 5;
        private const int WAIT_TIME_BETWEEN_RETRIES_MILLIS = 30000;

        private static readonly ILog mLog =
            LogManager.GetLogger("UnarchiveOrganization");
    }
}
