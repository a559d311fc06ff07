/*
 * Packs one organization's storage directory into a zip beside it, uploads that zip to a Google
 * Cloud Storage bucket, and reports the outcome to a callback. Archive drives the flow: it reads
 * the filesystem config and flushes usage counters. ZipOrganization then checks the node and the
 * settings, copies the org's usage file and per-repository mapping files into the org directory so
 * they end up inside the archive, and zips that directory. UploadToGoogleWithRetries reuses one
 * storage client for up to five UploadToGoogle attempts. Zipping and upload failures come back as
 * ArchiveOrgResult values, which log their message when created, instead of escaping as
 * exceptions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

using Codice.LogWrapper;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;

using DatalayerFs;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Archive
{
    internal static class ArchiveOrganization
    {
        /// <summary>
        /// Outcome of one archiving step; the constructor is private, so only Succeeded and Failed
        /// build it, and every failure is logged as it is created.
        /// </summary>
        internal class ArchiveOrgResult
        {
            internal readonly bool Success;
            internal readonly string Message;

            public static ArchiveOrgResult Succeeded()
            {
                // A success carries an empty message, and that empty message is what the callback
                // receives.
                return new ArchiveOrgResult(true, string.Empty);
            }

            public static ArchiveOrgResult Failed(string errorMessage)
            {
                // Logging here means callers that only return the result still leave a trace;
                // Archive logs again with the org id for context.
                mLog.Error(errorMessage);
                return new ArchiveOrgResult(false, errorMessage);
            }

            private ArchiveOrgResult(bool success, string message)
            {
                Success = success;
                Message = message;
            }
        }

        internal static ArchiveOrgResult Archive(
            OrganizationUsageMonitor usageMonitor, uint orgId, string callbackUri)
        {
            // The parsed config supplies the org directory layout and also the Google key file,
            // base URI and bucket used by the upload.
            FsConf fsConf = FsConfParser.ParseFile(
                ServerConf.Get().GetFsConfFilePath(),
                DefaultJetStorageDirectoryPath.Get());

            // A null monitor skips the flush, and the usage file copied later is whatever was last
            // written.
            if (usageMonitor != null)
            {
                mLog.Info($"Flushing usage for all organizations...");
                // Let's flush before zipping to have the latest
                // complete numbers... Since we are going to zip org
                // usage files as well.
                usageMonitor.FlushUsage();
            }

            string resultZipFile;
            ArchiveOrgResult result = ZipOrganization(
                fsConf, orgId, out resultZipFile);

            // A zip failure notifies the callback and returns without trying the upload;
            // resultZipFile is empty or unused on this path.
            if (!result.Success)
            {
                mLog.Error($"Zipping organization '{orgId}' failed: {result.Message}");
                NotifyCallback.Notify(
                    orgId, callbackUri, result.Success, result.Message);
                return result;
            }

            result = UploadToGoogleWithRetries(
                fsConf, resultZipFile);

            if (!result.Success)
            {
                mLog.Error($"Uploading organization '{orgId}' failed: {result.Message}");
            }

            // Reached after the upload whether it succeeded or not, so on this path the callback
            // gets the upload's flag and message once.
            NotifyCallback.Notify(
                orgId, callbackUri, result.Success, result.Message);
            return result;
        }

        private static ArchiveOrgResult ZipOrganization(
            FsConf fsConf, uint orgId, out string resultZipFile)
        {
            // Assigned first so every early return hands back an empty path, as an out parameter
            // must be set before returning.
            resultZipFile = string.Empty;

            // orgId is unsigned, so this test rejects only zero.
            if (orgId <= 0)
            {
                return ArchiveOrgResult.Failed(string.Format(
                    "Invalid organization Id: [{0}]", orgId));
            }

            if (!ServerConf.Get().GetServerConfigData().IsCollabMigrationServer)
            {
                // NOTE: For a standalone (non-hybrid-blobs) server, we won't know
                // if the cloud blob reference is still missing to sync or not.
                return ArchiveOrgResult.Failed(
                    $"Archiving is only allowed on collab-bulk-import nodes");
            }

            // Checked before any copying or zipping so a missing key file fails cheaply; the same
            // path is loaded again by UploadToGoogleWithRetries.
            if (string.IsNullOrEmpty(fsConf.CloudPrivateKeyFile_Google) ||
                !File.Exists(fsConf.CloudPrivateKeyFile_Google))
            {
                return ArchiveOrgResult.Failed(
                    "Google Cloud credentials not configured on jet.conf file");
            }

            if (string.IsNullOrEmpty(fsConf.CloudBucketForArchivingOrgs_Google))
            {
                return ArchiveOrgResult.Failed(
                    "Google Cloud archiving orgs bucket setting not configured on jet.conf file");
            }

            // The directory comes from StorageFilePaths, built from the config's base, blobs,
            // prefix and suffix values.
            string jetOrgDir = GetOrganizationBasePath(fsConf, orgId);
            if (string.IsNullOrWhiteSpace(jetOrgDir) || !Directory.Exists(jetOrgDir))
            {
                return ArchiveOrgResult.Failed(
                    string.Format("Organization folder does not exist: [{0}]", jetOrgDir));
            }

            string errorMessage;
            // Order matters: the usage and mapping files must be in jetOrgDir before it is zipped,
            // because only that directory goes into the zip. Nothing here removes these copies
            // afterwards.
            if (!TryCopyUsageFile(orgId, jetOrgDir, out errorMessage))
            {
                return ArchiveOrgResult.Failed(errorMessage);
            }

            // Couldn't get it to work with zipping the mappings in-place using 
            // the alias that doesn't zip the full path
            if (!TryCopyRepositoriesMappings(orgId, jetOrgDir, out errorMessage))
            {
                return ArchiveOrgResult.Failed(errorMessage);
            }

            // The zip sits beside the org directory with the same name plus .zip, so a directory
            // .../orgs/o7 gives .../orgs/o7.zip; that file name also becomes the blob name.
            resultZipFile = Path.Combine(
                Path.GetDirectoryName(jetOrgDir),
                Path.GetFileName(jetOrgDir) + ".zip");

            try
            {
                mLog.DebugFormat("Creating zip file [{0}] of dir [{1}]",
                    resultZipFile, jetOrgDir);

                CreateOrgDirZipFile(jetOrgDir, resultZipFile);
            }
            catch (Exception ex)
            {
                return ArchiveOrgResult.Failed(string.Format(
                    "Unable to zip organization dir [{0}] to [{1}]. Error: [{2}].",
                    jetOrgDir, resultZipFile, ex.Message));
            }

            return ArchiveOrgResult.Succeeded();
        }

        /// <summary>
        /// Copies the org's usage file from the cloud config folder into the org directory and
        /// overwrites an earlier copy; a missing source is a hard failure, unlike missing mappings.
        /// </summary>
        private static bool TryCopyUsageFile(
            uint orgId, string jetOrgDir, out string errorMessage)
        {
            errorMessage = string.Empty;

            string usageFilePath = CloudConfigFolder.GetOrganizationFilePath(
                orgId, USAGE_FILE_NAME);

            if (!File.Exists(usageFilePath))
            {
                errorMessage = string.Format(
                    "The organization id [{0}] does not have a valid usage file [{1}].",
                    orgId, usageFilePath);
                return false;
            }

            try
            {
                File.Copy(usageFilePath,
                    Path.Combine(jetOrgDir, USAGE_FILE_NAME), true);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = string.Format(
                    "Unable to copy organization usage file [{0}] to directory [{1}]. Error: [{2}].",
                    usageFilePath, jetOrgDir, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// For each top-level rep_* directory under the org dir, copies the mapping file from the
        /// same-named directory under the org's mappings folder into it. A missing mappings root or
        /// per-repo file only logs a warning, while any IO exception fails the whole step.
        /// </summary>
        private static bool TryCopyRepositoriesMappings(
            uint orgId, string jetOrgDir, out string errorMessage)
        {
            errorMessage = string.Empty;

            string srcOrgDir = GetMappingsOrgFolder(orgId);
            if (string.IsNullOrEmpty(srcOrgDir) || !Directory.Exists(srcOrgDir))
            {
                mLog.WarnFormat("The organization id [{0}] does not have a valid mappings dir. Will archive anyway",
                    orgId);
                return true;
            }

            try
            {
                // It's not recursive as we just care about repositories at this point.
                string[] directories = Directory.GetDirectories(jetOrgDir, "rep_*");
                foreach (string repDirFullPath in directories)
                {
                    string repDirName = Path.GetFileName(repDirFullPath);
                    string repGitFullDir = Path.Combine(srcOrgDir, repDirName);

                    string mappingOrgFilePath = Path.Combine(repGitFullDir, MAPPING_FILE_NAME);
                    if (!File.Exists(mappingOrgFilePath))
                    {
                        mLog.WarnFormat("Mappings file [{0}] doesn't exist. Skipping...",
                            mappingOrgFilePath);
                        continue;
                    }

                    // Overwriting is allowed so a repeated archive replaces the copies left by an
                    // earlier run.
                    string mappingsZipFilePath = Path.Combine(repDirFullPath, MAPPING_FILE_NAME);

                    mLog.DebugFormat("Copying [{0}] -> [{1}]",
                        mappingOrgFilePath, mappingsZipFilePath);
                    File.Copy(mappingOrgFilePath, mappingsZipFilePath, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = string.Format(
                    "Unable to copy organization's mappings on [{0}] to [{1}]. Error: [{2}].",
                    srcOrgDir, jetOrgDir, ex.Message);
                return false;
            }
        }

        private static void CreateOrgDirZipFile(
            string jetOrgDir, string resultZipFile)
        {
            // ZipFile.CreateFromDirectory throws when the destination already exists, so a zip
            // left by an earlier run is deleted first.
            if (File.Exists(resultZipFile))
                File.Delete(resultZipFile);

            // includeBaseDirectory set to true puts every entry under a top-level folder named
            // after the org directory; Fastest trades size for speed.
            ZipFile.CreateFromDirectory(
                jetOrgDir, resultZipFile,
                CompressionLevel.Fastest, true);
        }

        /// <summary>
        /// Returns the org's folder under the git subfolder of the configured import mappings root,
        /// such as root/git/org_12 for org 12. It returns empty when no root is set, and
        /// TryCopyRepositoriesMappings treats that as having no mappings.
        /// </summary>
        internal static string GetMappingsOrgFolder(uint orgId)
        {
            string mappingsDirRoot = ServerConf.Get()
                .GetServerConfigData().CollabImportMappingsDir;

            if (string.IsNullOrWhiteSpace(mappingsDirRoot))
                return string.Empty;

            return Path.Combine(mappingsDirRoot, "git", "org_" + orgId.ToString());
        }

        private static string GetOrganizationBasePath(
            FsConf jetConf, uint orgId)
        {
            StorageFilePaths filePaths = new StorageFilePaths(
                jetConf.BasePath, jetConf.BlobsPath, jetConf.Prefix, jetConf.Suffix);

            return filePaths.GetOrganizationBasePath(orgId);
        }

        private static ArchiveOrgResult UploadToGoogleWithRetries(
            FsConf fsConf, string resultZipFile)
        {
            // The blob name is the zip's bare file name, so each org becomes one object at the top
            // of the bucket.
            string destinationBlobName = Path.GetFileName(resultZipFile);

            // This catch covers loading the credential file and building the client; errors inside
            // each attempt are caught in UploadToGoogle and return as results.
            try
            {
                ArchiveOrgResult result = null;

                using (StorageClient client =
                    DatalayerFs.Cloud.Google.GoogleConstants.BuildStorageClient(
                        GoogleCredential.FromFile(fsConf.CloudPrivateKeyFile_Google), fsConf.CloudBaseUri))
                {
                    // Up to MAX_RETRIES attempts share one client. After failed attempt i the
                    // thread sleeps i times 30 s, giving 30, 60, 90, 120 and 150 s, or 450 s in
                    // all when every attempt fails.
                    for (short i = 1; i <= MAX_RETRIES; ++i)
                    {
                        result = UploadToGoogle(
                            i,
                            client,
                            resultZipFile,
                            fsConf.CloudBucketForArchivingOrgs_Google,
                            destinationBlobName);

                        if (result.Success)
                            return result; // No need to retry further

                        Thread.Sleep(i * WAIT_TIME_BETWEEN_RETRIES_MILLIS);
                    }
                }

                // Return the last error
                return result;
            }
            catch (Exception ex)
            {
                return ArchiveOrgResult.Failed(string.Format(
                    "Unable to upload zip [{0}] to Google Bucket [{1}]. Error: [{2}].",
                    resultZipFile, fsConf.CloudBucketForArchivingOrgs_Google, ex.Message));
            }
        }

        private static ArchiveOrgResult UploadToGoogle(
            short retryNum, StorageClient client,
            string resultZipFile, string destinationBucket,
            string destinationBlobName)
        {
            // The file is reopened for each attempt, so every upload starts from its first byte.
            using (FileStream zippedOrgStream = File.OpenRead(resultZipFile))
            {
                try
                {
                    mLog.DebugFormat(
                        "Try {0}: Uploading zip file [{1}] to [{2}/{3}]",
                        retryNum, resultZipFile, destinationBucket, destinationBlobName);

                    // DeleteAndThrow makes the client check the uploaded object's hash and, on a
                    // mismatch, delete the object and throw; the catch below turns that into a
                    // failed attempt.
                    var uploadOptions = new UploadObjectOptions
                    {
                        UploadValidationMode = UploadValidationMode.DeleteAndThrow
                    };

                    // Content type and progress reporter are passed as null, and the returned
                    // object metadata is not used.
                    Google.Apis.Storage.v1.Data.Object fileBlob = client.UploadObject(
                        destinationBucket, destinationBlobName, null, zippedOrgStream,
                        uploadOptions, null);
                    return ArchiveOrgResult.Succeeded();
                }
                catch (Exception ex)
                {
                    return ArchiveOrgResult.Failed(string.Format(
                        "Upload retry {0}: Error:{1}", retryNum, ex.Message));
                }
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("ArchiveOrg");

        const string USAGE_FILE_NAME = "usage.dat";
        const string MAPPING_FILE_NAME = "cset.mapping.conf";
        const short MAX_RETRIES = 5;
        const int WAIT_TIME_BETWEEN_RETRIES_MILLIS = 30000;
    }
}
