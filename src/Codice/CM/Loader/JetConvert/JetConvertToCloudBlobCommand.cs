/*
 * Runs the jetconvert command, which either shrinks a local blob folder or copies the blobs of the
 * local jet storage to a single cloud provider. Run parses the arguments and jet.conf and builds
 * the storage file set; for uploads, GetCloudUploader builds an uploader from a key=value cloud
 * config and also hands back the client and throttle that must be disposed later.
 * ConvertToCloudWithProgress starts the background UploadToCloud, has JetToCloudBlobs write blobs
 * of available and deleted repositories into a staging folder, waits for the uploads and reports
 * progress on the console. Its finishing step returns -1 when files stayed pending or the work
 * threw, then frees the clients and deletes the staging folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

using Amazon.S3;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Cloud.Storage.V1;

using Azure.Storage.Blobs;

using Codice.CM.Common;
using Codice.CM.Server;
using static Codice.CM.Server.SilentActiveAlertChannel;
using Codice.LogWrapper;

using DatalayerFs;
using DatalayerFs.Serializers;
using DatalayerFs.Cloud.Azure;
using DatalayerFs.Cloud.Google;
using DatalayerFs.Cloud.S3;
using DatalayerFs.Cloud.Tencent;
using static DatalayerFs.Cloud.UploadWriteCacheToCloud;
using DatalayerFs.FindConditions;

namespace Codice.CM.Loader.JetConvert
{
    internal static class JetConvertToCloudBlobCommand
    {
        /// <summary>
        /// Returns 0 after printing help, the Shrink result for the shrink form, and otherwise the
        /// upload result (0 or -1).
        /// </summary>
        internal static int Run(LoaderArguments sargs)
        {
            JetConvertArgs argsParsed = JetConvertArgs.Parse(sargs.SubcommandArguments);
            // Help is also shown when no subcommand arguments are given at all.
            if (argsParsed.ShowHelp || sargs.SubcommandArguments.Length == 0)
            {
                PrintUsage();
                return 0;
            }

            // jet.conf is parsed before the shrink branch because shrinking needs
            // BlobDataFileMaxSize from it.
            string jetConfPath = GetJetConfFilePath(argsParsed.JetConfPath);
            FsConf fsConf = FsConfParser.ParseFile(
                jetConfPath, DefaultJetStorageDirectoryPath.Get());

            // The shrink branch returns before any cloud config is read, so it does not need
            // --cloudconf.
            if (argsParsed.IsShrinkSubCommand)
            {
                return Shrink.ToBackupDir(
                    argsParsed.ShrinkSourcePath, argsParsed.ShrinkDestinationPath, fsConf.BlobDataFileMaxSize);
            }

            Throttle cloudThrottle;
            IDisposable cloudClientApi;
            // Without --cachepath a fresh GUID-named folder under the system temp path is used, so
            // separate runs never share a staging folder.
            string writeCacheBasePath = string.IsNullOrWhiteSpace(argsParsed.WriteCachePath) ?
                Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) :
                argsParsed.WriteCachePath;

            // Asserts on the cloud config file and the serverid inside GetCloudUploader happen
            // here, before any storage file is opened.
            IUploadToCloud cloudUploader = GetCloudUploader(
                argsParsed.CloudConfigFile, out cloudClientApi, out cloudThrottle);

            // GetCloudUploader returns null when none of the four provider keys is set.
            CmAssert.AssertFalse(cloudUploader == null,
                "At least a cloud provider must be configured.");

            mLog.DebugFormat("jetconvert jet.conf file:  [{0}]", jetConfPath);
            mLog.DebugFormat("jetconvert tmp cache path: [{0}]", writeCacheBasePath);

            StorageFilePaths storageFilePaths = new StorageFilePaths(
                fsConf.BasePath, fsConf.BlobsPath, fsConf.Prefix, fsConf.Suffix);

            ShareFolder shareFolder = ShareFolder.Build(
                    fsConf.BasePath, fsConf.ShareBasePath, fsConf.Prefix, fsConf.Suffix);

            StorageFiles storageFiles = new StorageFiles(
                storageFilePaths, fsConf.BlobDataFileMaxSize, JetMode.Standard,
                shareFolder, false, SilentActiveAlertTopic.Instance);

            // Only organization 0 is converted by this command.
            return ConvertToCloudWithProgress(
                0, storageFiles, writeCacheBasePath, cloudUploader, cloudClientApi, cloudThrottle,
                argsParsed.MaxBucketUploadRequests);
        }

        /// <summary>
        /// returnCode and pendingFiles are captured by the delegates below: the work delegate sets
        /// pendingFiles and the finishing delegate turns it, or a caught exception, into returnCode
        /// -1.
        /// </summary>
        static int ConvertToCloudWithProgress(
            uint orgId, StorageFiles storageFiles, string writeCacheBasePath,
            IUploadToCloud cloudUploader, IDisposable cloudClientApi, Throttle throttle,
            int maxNumOfBucketUploadRequests)
        {
            int returnCode = 0;
            int pendingFiles = 0;

            // Uploading starts before any blob is dumped, so files written to the staging folder
            // can be picked up while later repositories are still being read.
            UploadToCloud uploadToCloud = UploadToCloud.StartNew(cloudUploader, maxNumOfBucketUploadRequests);

            JetToCloudBlobs jetToCloudDumper = new JetToCloudBlobs();
            Stopwatch elapsed = new Stopwatch();
            ConsoleThreadWaiter waiter = new ConsoleThreadWaiter();
            // The first delegate does the work, the second checks waiter.Exception and so depends
            // on the work having ended, and the third only draws progress.
            waiter.Execute(delegate
            {
                elapsed.Start();
                // Deleted repositories are included together with available ones.
                List<RepositoryRow> repositories = RepositoryReader.Read(
                    new FindByRepositoryStates(RepositoryState.Available, RepositoryState.Deleted),
                    storageFiles.GetRepositoriesFile(orgId));

                jetToCloudDumper.Dump(
                    orgId, repositories, storageFiles, uploadToCloud, writeCacheBasePath);

                // Dump only writes to the staging folder; this wait lets the uploads queued so far
                // finish before the folder is counted.
                uploadToCloud.WaitForFinish();
                elapsed.Stop();
                // Reached only when Dump does not throw. On an exception this stays 0 and the
                // failure is reported through waiter.Exception instead.
                // The staging folder is made with the first blob dumped: none means none pending.
                pendingFiles = Directory.Exists(writeCacheBasePath) ?
                    Directory.GetFiles(writeCacheBasePath, "*", SearchOption.AllDirectories).Length : 0;
            },
            delegate
            {
                // One last progress line is printed before the newline, so the final counters stay
                // on screen.
                Console.Write("\r" + BuildProgress.For(
                    jetToCloudDumper.GetStatus(),
                    uploadToCloud.GetStatus(),
                    elapsed));

                Console.WriteLine("\r");
                // Uploads are stopped before the cloud client and throttle are disposed below, so
                // no upload keeps using a disposed client.
                uploadToCloud.Stop(TimeSpan.FromSeconds(10));

                if (pendingFiles > 0)
                {
                    returnCode = -1;
                    string message = string.Format("Something wrong happened. There were {0} " +
                        "pending to be uploaded.", pendingFiles);
                    Console.WriteLine(message);
                    mLog.Error(message);
                }

                if (waiter.Exception != null)
                {
                    returnCode = -1;
                    string message = string.Format(
                        "An error occurred when migrating the repos to the cloud:{0}",
                        waiter.Exception.Message);

                    Console.WriteLine(message);
                    mLog.Error(message);
                    mLog.DebugFormat("StackTrace: {0}", waiter.Exception.StackTrace);
                }

                // Azure never sets cloudClientApi and no provider sets a throttle when no provider
                // key is present, hence both null checks.
                if (cloudClientApi != null)
                    cloudClientApi.Dispose();

                if (throttle != null)
                    throttle.Dispose();

                // This runs even after a failure and removes the folder recursively, including a
                // folder given with --cachepath.
                SafeDeleteWriteCachePath(writeCacheBasePath);
            },
            delegate
            {
                // An empty progress string leaves the current console line unchanged.
                string progress = BuildProgress.For(
                    jetToCloudDumper.GetStatus(),
                    uploadToCloud.GetStatus(),
                    elapsed);

                if (string.IsNullOrEmpty(progress))
                    return;

                Console.Write("\r" + progress);
            });

            return returnCode;
        }

        /// <summary>
        /// Falls back to jet.conf in the server directory when the argument is null, empty or names
        /// no existing file; File.Exists returns false for null.
        /// </summary>
        static string GetJetConfFilePath(string jetConfPathFromArgs)
        {
            if (File.Exists(jetConfPathFromArgs))
                return jetConfPathFromArgs;

            return Path.Combine(ServerPath.Get(), "jet.conf");
        }

        /// <summary>
        /// cloudClientApi and throttle are outputs the caller must dispose; they come back null
        /// when there is nothing to dispose.
        /// </summary>
        static IUploadToCloud GetCloudUploader(
            string cloudConfigFile, out IDisposable cloudClientApi, out Throttle throttle)
        {
            // Both outputs are reset first so every early return leaves them defined.
            cloudClientApi = null;
            throttle = null;

            CmAssert.AssertFalse(
                string.IsNullOrWhiteSpace(cloudConfigFile),
                "Please specify a valid cloud configuration file in the \"--cloudconf=<PATH>\" argument.");

            CmAssert.AssertTrue(
                File.Exists(cloudConfigFile),
                "The specified file in the \"--cloudconf=<PATH>\" argument does not exist.");

            Dictionary<string, string> cloudParams = FsConfParser.GetIndexedParams(
                File.ReadAllLines(cloudConfigFile));

            CloudProviderConfig config = new CloudProviderConfig(cloudParams);

            // The serverid value identifies this server in the remote storage and is passed to
            // every uploader.
            string serverIdValue = config.GetString(FsConstants.CloudFolderName.OLD_KEY);
            CmAssert.AssertTrue(
                CloudFolderName.IsValidValue(serverIdValue),
                string.Concat("This command requires setting a valid 'serverid' value in the [",
                    cloudConfigFile, "] file. \n",
                    CloudFolderName.GetValidValueMessage(serverIdValue)));

            // Azure
            string cloudAzureConnection = config.GetString(FsConstants.CloudAzureConnection.OLD_KEY);
            // AWS
            string cloudS3AccessKeyIds = config.GetString(FsConstants.CloudS3AccessKeyId.OLD_KEY);
            // Google
            string googleCloudBucket = config.GetString(FsConstants.GoogleCloudBucket.OLD_KEY);
            // Tencent
            string cloudSecretIdTencent = config.GetString(FsConstants.CloudSecretIdTencent.OLD_KEY);

            string detectedProviders;
            // Rejects configs where more than one provider key is set, so at most one of the
            // branches below can apply.
            CmAssert.AssertTrue(
                CheckSingleCloudProvider.IsOk(
                    cloudAzureConnection, cloudS3AccessKeyIds, googleCloudBucket, cloudSecretIdTencent, out detectedProviders),
                string.Concat("More than one cloud provider defined: ", detectedProviders));

            // The throttle is created only when some provider is configured; the default limit is
            // 50 when the key is missing, blank or not an integer.
            if (!string.IsNullOrWhiteSpace(cloudAzureConnection)
                || !string.IsNullOrWhiteSpace(cloudS3AccessKeyIds)
                || !string.IsNullOrWhiteSpace(googleCloudBucket)
                || !string.IsNullOrWhiteSpace(cloudSecretIdTencent))
            {
                throttle = new Throttle(config.GetInt(FsConstants.JetCloudThrottle.OLD_KEY, 50));
            }

            // Branch order is Azure, S3, Google, Tencent; the first non-blank provider key wins.
            if (!string.IsNullOrWhiteSpace(cloudAzureConnection))
            {
                mLog.DebugFormat("{0}: Using Azure cloud provider.", TOOL_NAME);

                // The Azure client is not returned through cloudClientApi, so it is not disposed
                // at the end.
                BlobServiceClient azureBlobClient = BuildAzureClient.Build(cloudAzureConnection);
                return new UploadToAzure(serverIdValue, throttle, azureBlobClient);
            }

            if (!string.IsNullOrWhiteSpace(cloudS3AccessKeyIds))
            {
                mLog.DebugFormat("{0}: Using Amazon S3 cloud provider.", TOOL_NAME);

                AmazonS3Client s3ClientApi = BuildS3Client.BuildClient(
                    cloudS3AccessKeyIds,
                    config.GetString(FsConstants.CloudSecretAccessKeyS3.OLD_KEY),
                    config.GetString(FsConstants.CloudRegionS3.OLD_KEY));

                // Returned so ConvertToCloudWithProgress can dispose the S3 client after uploads
                // stop.
                cloudClientApi = s3ClientApi;

                return new UploadToS3(
                    serverIdValue,
                    config.GetString(FsConstants.CloudBucketS3.OLD_KEY),
                    throttle, s3ClientApi);
            }

            if (!string.IsNullOrWhiteSpace(googleCloudBucket))
            {
                GoogleCredential gcloudCredential = GoogleCredential.FromFile(
                    config.GetString(FsConstants.GoogleCloudPrivateKeyFile.OLD_KEY));

                StorageClient client = GoogleConstants.BuildStorageClient(
                    gcloudCredential, config.GetString(FsConstants.CloudBaseUri.OLD_KEY));
                // Set before the timeout change so the client is handed back for disposal even
                // though it is also passed to the uploader.
                cloudClientApi = client;

                // Increase the HTTP timeout since we will
                // be writing large blobs to the cloud
                client.Service.HttpClient.Timeout = new TimeSpan(0, 0, IDEAL_GCLOUD_TIMEOUT_IN_SECS);

                return new UploadToGoogle(serverIdValue, googleCloudBucket, throttle, client);
            }

            if (!string.IsNullOrWhiteSpace(cloudSecretIdTencent))
            {
                // Uploader for Tencent
                TencentClient client = TencentClient.Build(
                    config.GetString(FsConstants.CloudBucketTencent.OLD_KEY),
                    config.GetString(FsConstants.CloudRegionTencent.OLD_KEY),
                    config.GetString(FsConstants.CloudSecretIdTencent.OLD_KEY),
                    config.GetString(FsConstants.CloudSecretKeyTencent.OLD_KEY),
                    config.GetString(FsConstants.CloudBaseUri.OLD_KEY));

                cloudClientApi = client;
                return new UploadToTencent(serverIdValue, throttle, client);
            }

            // Reached only when no provider key is set; Run asserts on this null.
            return null;
        }

        /// <summary>
        /// Failures are logged and swallowed, so cleanup never changes the command's return code.
        /// </summary>
        static void SafeDeleteWriteCachePath(string writeCacheBasePath)
        {
            if (!Directory.Exists(writeCacheBasePath))
                return;

            try
            {
                Directory.Delete(writeCacheBasePath, true);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("An error occurred when deleting the temporary cache path [{0}] - {1}",
                    writeCacheBasePath, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Holds the values parsed from the subcommand arguments; a property whose option is
        /// missing keeps its default (null, false or 0).
        /// </summary>
        class JetConvertArgs
        {
            internal string JetConfPath { get; private set; }
            internal string WriteCachePath { get; private set; }
            internal string CloudConfigFile { get; private set; }
            internal bool ShowHelp { get; private set; }
            internal bool IsShrinkSubCommand { get; private set; }
            internal int MaxBucketUploadRequests { get; private set; }
            internal string ShrinkSourcePath { get; private set; }
            internal string ShrinkDestinationPath { get; private set; }

            /// <summary>
            /// Each argument is checked against every option, and a later repeat of a key
            /// overwrites the earlier value.
            /// </summary>
            internal static JetConvertArgs Parse(string[] args)
            {
                JetConvertArgs result = new JetConvertArgs();
                // Only the first argument selects shrink, compared case-insensitively; any other
                // first word runs the upload path.
                if (args.Length > 0 && args[0].ToLower().Equals(SHRINK_COMMAND))
                {
                    result.IsShrinkSubCommand = true;
                }

                foreach (string arg in args)
                {
                    // --help is matched after trimming and case-insensitively, anywhere in the
                    // list.
                    if (arg.Trim().ToLower().Equals(HELP_CMD_OPTION))
                        result.ShowHelp = true;

                    // Arguments without '=', such as the subcommand word or --help, are not parsed
                    // as options.
                    int index = arg.IndexOf('=');
                    if (index < 0)
                        continue;

                    // Splits at the first '=' only, so "--jetconf=a=b" gives key "--jetconf" and
                    // value "a=b"; keys are compared case-sensitively and untrimmed.
                    string key = arg.Substring(0, index);
                    string value = arg.Substring(index + 1, arg.Length - index - 1);

                    if (key.Equals("--jetconf"))
                        result.JetConfPath = value;

                    if (key.Equals("--cachepath"))
                        result.WriteCachePath = value;

                    if (key.Equals("--cloudconf"))
                        result.CloudConfigFile = value;

                    // A non-numeric value stores -1, while a missing option leaves 0; the value is
                    // passed on to UploadToCloud.StartNew without checks here.
                    if (key.Equals("--maxbucket"))
                    {
                        int maxNumOfBucketRequests;
                        if (!int.TryParse(value, out maxNumOfBucketRequests))
                        {
                            result.MaxBucketUploadRequests = ERROR_VALUE_OUT_OF_RANGE;
                            continue;
                        }

                        result.MaxBucketUploadRequests = maxNumOfBucketRequests;
                    }

                    if (key.Equals("--blobssource"))
                    {
                        result.ShrinkSourcePath = value;
                    }

                    if (key.Equals("--blobsdestination"))
                    {
                        result.ShrinkDestinationPath = value;
                    }
                }

                return result;
            }

            const string SHRINK_COMMAND = "shrink";
            const string HELP_CMD_OPTION = "--help";
            const int ERROR_VALUE_OUT_OF_RANGE = -1;
        }

        /// <summary>
        /// Read-only view over the key=value pairs from the cloud config file.
        /// </summary>
        class CloudProviderConfig
        {
            Dictionary<string, string> mParams;

            internal CloudProviderConfig(Dictionary<string, string> cloudParams)
            {
                mParams = cloudParams;
            }

            /// <summary>
            /// A missing key yields string.Empty, so callers test with IsNullOrWhiteSpace rather
            /// than for null.
            /// </summary>
            internal string GetString(string key)
            {
                string result;
                if (!mParams.TryGetValue(key, out result))
                    return string.Empty;

                return result;
            }

            /// <summary>
            /// Example: a missing key, "  " or "abc" all give defaultValue, while "20" gives 20.
            /// </summary>
            internal int GetInt(string key, int defaultValue)
            {
                string resultAsString = GetString(key);
                if (string.IsNullOrWhiteSpace(resultAsString))
                    return defaultValue;

                int result;
                if (!int.TryParse(resultAsString, out result))
                    return defaultValue;

                return result;
            }
        }

        /// <summary>
        /// Printed for --help or when no subcommand arguments are given; Run then returns 0.
        /// </summary>
        static void PrintUsage()
        {
            Console.WriteLine("WARNING: You should run 'plasticd jetconvert' with the server stopped.");
            Console.WriteLine("Usage:");
            Console.WriteLine("      plasticd jetconvert upload --cloudconf=<PATH_TO_CLOUD_SETTINGS_CONF_FILE> [OPTIONAL_ARGS]");
            Console.WriteLine("");
            Console.WriteLine("          Uploads all the blobs in the local jet server to the specified cloud provider:");
            Console.WriteLine("          Amazon S3, Azure or Google Cloud.");
            Console.WriteLine("          This command does not modify the local jet blobs.");
            Console.WriteLine("");
            Console.WriteLine("          * OPTIONAL_ARGS:");
            Console.WriteLine("              --jetconf=<PATH_TO_JET.CONF_FILE> : Path to jet.conf. Otherwise, default jet.conf is used.");
            Console.WriteLine("");
            Console.WriteLine("              --cachepath=<TMP_STAGING_DIR>     : Temp dir to dump local blobs. The upload to cloud ");
            Console.WriteLine("                                                  picks the blobs from this staging dir.");
            Console.WriteLine("                                                  If no dir is specified, a tmp dir is created.");
            Console.WriteLine("");
            Console.WriteLine("           --maxbucket=<INTEGER>                : Limit of requests to upload in a block. Default: 50. Max: 5000");
            Console.WriteLine("");
            Console.WriteLine("          * REMARKS:");
            Console.WriteLine("              PATH_TO_CLOUD_SETTINGS_CONF_FILE  : A 'key=value' per line config file to set the required");
            Console.WriteLine("                                                  cloud provider config parameters.");
            Console.WriteLine("                                                  A valid 'serverid' parameter to identify this server ");
            Console.WriteLine("                                                  in the remote storage is required");
            Console.WriteLine("                                                  Keys required per provider:");
            Console.WriteLine("                                                  Amazon : 's3accesskeyid, s3secretaccesskey, s3bucket, s3region, serverid' ");
            Console.WriteLine("                                                  Azure: 'azurestorageconnection, serverid' ");
            Console.WriteLine("                                                  Google : 'googlecloudbucket, googlecloudprivatekeyfile, serverid' ");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("      plasticd jetconvert shrink --blobssource=<LOCAL_JET_BLOB_FOLDER> --blobsdestination<DESTINATION_FOLDER>");
            Console.WriteLine("                                 [--jetconf=<PATH_TO_JET.CONF_FILE>]");
            Console.WriteLine("");
            Console.WriteLine("          This command shrinks a local jet blob folder into <DESTINATION_FOLDER>.");
            Console.WriteLine("          The blobs and indexes in the DESTINATION_FOLDER will contains just comments.");
            Console.WriteLine("          LOCAL_JET_BLOB_FOLDER files aren't modified this way.");
            Console.WriteLine("          Run this command after 'plasticd jetconvert upload' and replace LOCAL_JET_BLOB_FOLDER by ");
            Console.WriteLine("          DESTINATION_FOLDER to reduce the amount of storage drastically in your plastic jet server.");
            Console.WriteLine("");
            Console.WriteLine("              --jetconf=<PATH_TO_JET.CONF_FILE> : Path to jet.conf. Otherwise, default jet.conf is used.");
            Console.WriteLine("");
        }

        /// <summary>
        /// Used as the prefix of the provider-selection log lines.
        /// </summary>
        const string TOOL_NAME = "jetconvert";
        /// <summary>
        /// Passed as the seconds part of a TimeSpan, giving a one-minute HTTP timeout for Google.
        /// </summary>
        const int IDEAL_GCLOUD_TIMEOUT_IN_SECS = 60;

        static readonly ILog mLog = LogManager.GetLogger("jetconvert");
    }
}
