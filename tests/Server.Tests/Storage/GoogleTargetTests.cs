/*
 * Four tests drive the Google and Tencent callers that sit beside the blob provider: daily
 * backups, an organization move's metadata bundle and blob copy, and organization archiving. Each
 * test builds a local Google service (and the backup test a Tencent one as well) and writes
 * connection lines for it into jet.conf. Tests that rewrite jet.conf, the organizations file or
 * server flags restore them in a finally block, so later tests in the "Server" collection see the
 * server as it was. Private datalayer members are reached by reflection, either through Call or
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using DatalayerFs;
using DatalayerFs.OrganizationMoving;
using GoogleCloudStorageServer;
using Server.Tests.ServerCore;
using Server.Tests.Start;
using TencentCosServer;
using Xunit;

namespace Server.Tests.Storage
{
    // The Google and Tencent callers beside the blob provider (backups, the organization move's
    // metadata bundle and blob copy, organization archiving), against their stand-ins (stubs/) at
    // jet.conf's cloudbaseuri.
    [Collection("Server")]
    public class GoogleTargetTests
    {
        /// <summary>
        /// xUnit hands every class in the "Server" collection the same started server, so state
        /// these tests change is seen by later tests.
        /// </summary>
        public GoogleTargetTests(StartedServer server)
        {
            mServer = server;
        }

        // The shell's backupall schedules the repositories for now and the daily scheduler's step
        // uploads them to the bucket of jet.conf's Google or Tencent lines, reached at cloudbaseuri.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ADailyBackupToGoogleOrTencentLandsAtTheCloudBaseUri(bool bGoogle)
        {
            // Both services are created for each case, but only the one the case selects receives
            // the upload; the using blocks dispose both.
            using (var google = new GoogleCloudStorageStandIn("jetbucket"))
            using (var cos = new TencentCosStandIn("AKIDjet", "secret"))
            {
                HandlerTests core = new HandlerTests(mServer);
                RepositoryInfo rep = core.NewRepository();
                core.CheckIn(rep, mServer.Remote<Codice.CM.Interfaces.IBranchHandler>().GetMainBranch(rep.Id).BranchId, 0, "a.txt", "backup\n");
                string target = bGoogle ? new CloudProviderTests(mServer).GoogleLines(google, false)
                    : CloudProviderTests.TencentLines(cos, "secret");
                // names reads the keys from whichever service this case targets, so the assertion
                // below and its failure message work for either case.
                Func<List<string>> names = bGoogle ? () => google.ObjectNames("jetbucket") : cos.Keys;

                string jet = Path.Combine(mServer.Dir, "jet");
                string confPath = ServerConf.Get().GetFsConfFilePath();
                // The original text is kept so the finally block can write jet.conf back exactly.
                string original = File.ReadAllText(confPath);
                File.WriteAllText(Path.Combine(mServer.Dir, "organizations.conf"), string.Empty);
                // The organizations list is read from an empty file made for this test until
                // ResetAfterTesting.
                Organizations.InitForTesting(Path.Combine(mServer.Dir, "organizations.conf"));
                DateTime now = DateTime.UtcNow;
                // One schedule a day: the one an earlier backup test left today is taken away.
                string schedule = new DatalayerFs.StorageFilePaths(jet, null, null, null).GetBackupScheduleFile(now);
                // The folder is created first because File.Delete throws when the directory is
                // missing, though not when only the file is.
                Directory.CreateDirectory(Path.GetDirectoryName(schedule));
                File.Delete(schedule);
                try
                {
                    File.WriteAllText(confPath, original + "basepath=" + jet + "\nenabledailybackups=true\n");
                    // The reload reads the basepath and the daily-backup switch; the target is
                    // appended only afterwards, as the next comment explains.
                    Datalayer.Reload(SilentActiveAlertChannel.Instance);
                    // Only the backup queue reads the target, from jet.conf as each backup starts.
                    File.AppendAllText(confPath, "serverid=bak\n" + target);

                    // The schedule starts at the current UTC minute, so it falls in today's
                    // schedule file, which was deleted above.
                    StorageTests.Shell("backupall " + now.ToString("yyyy/MM/dd HH:mm") + " 0:15 15 -Execute");
                    // The scheduler's step is called directly with the same now, instead of
                    // waiting for its thread's start delay.
                    object scheduler = typeof(FsDatalayer).GetField("mBackupScheduler", BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(Datalayer.Fs());
                    Call(scheduler.GetType(), scheduler, "ProcessTodayBackups", now);

                    // The upload runs in the background, so Poll retries the check; for repository
                    // id 12 a matching key starts "bak/rep_12/backup/" and ends
                    // "/changesets/changesets.dat".
                    Assert.True(CloudProviderTests.Poll((Func<bool>)(() =>
                        names().Any(n => n.StartsWith("bak/rep_" + rep.Id.Id + "/backup/") && n.EndsWith("/changesets/changesets.dat")))),
                        string.Join("\n", names()));
                }
                finally
                {
                    // Every change is undone: the organizations file, today's schedule, jet.conf,
                    // then the datalayer is set back to the jet folder.
                    Organizations.ResetAfterTesting();
                    File.Delete(schedule);
                    File.WriteAllText(confPath, original);
                    Datalayer.SetDatalayerParameters(jet, null, null, SilentActiveAlertChannel.Instance);
                }
            }
        }

        // With Google as jet.conf's provider, the metadata bundle of an organization moving out
        // goes to the bucket at cloudbaseuri, and the destination reads it back from what the
        // upload tells it.
        [Fact]
        public void AMovedOrganizationsMetadataBundleGoesThroughTheGoogleBucket()
        {
            using (var google = new GoogleCloudStorageStandIn("jetbucket"))
            {
                CloudProviderTests cloud = new CloudProviderTests(mServer);
                // Eight hex digits of a new GUID keep this run's bundle file and cache lines apart
                // from those of other runs.
                string id = Guid.NewGuid().ToString("N").Substring(0, 8);
                string bundle = Path.Combine(mServer.Dir, "bundle-" + id);
                File.WriteAllText(bundle, "metadata " + id);
                string lines = cloud.CacheLines(id, "w") +
                    cloud.GoogleLines(google, false);

                cloud.WithJetConf(lines, (Action)(() =>
                {
                    // The same number, 5, is passed to both the upload and the download; .Result
                    // blocks until the upload finishes.
                    UploadResult uploaded = Datalayer.Fs().GetUploadMetadataBundle(5).UploadAsync(bundle, CancellationToken.None).Result;
                    // The bucket must hold exactly one object, and it must be the key the upload
                    // reported.
                    Assert.Equal(new[] { uploaded.BlobKey }, google.ObjectNames("jetbucket"));

                    // The request is built only from the upload's result, so the round trip shows
                    // that the result carries everything the destination needs.
                    Datalayer.Fs().GetDownloadMetadataBundle(5, new DownloadRequest
                    {
                        Provider = DownloadRequest.StorageProvider.Google,
                        BucketName = uploaded.BucketName,
                        BlobKey = uploaded.BlobKey,
                        Base64Credentials = uploaded.Base64Credentials
                    }).DownloadAsync(bundle + ".back", CancellationToken.None).Wait();
                    Assert.Equal("metadata " + id, File.ReadAllText(bundle + ".back"));
                }));
            }
        }

        // The move's copy of the blobs: a destination whose jet.conf names Google reads each
        // segment under the source's keys in the bucket at cloudbaseuri and uploads it under its own.
        [Fact]
        public void AMovedOrganizationsBlobIsCopiedFromTheSourcesGoogleKey()
        {
            using (var google = new GoogleCloudStorageStandIn("jetbucket"))
            {
                CloudProviderTests cloud = new CloudProviderTests(mServer);
                // Two separate ids give the source and the destination separate key prefixes in
                // the one bucket.
                string source = Guid.NewGuid().ToString("N").Substring(0, 8);
                string destination = Guid.NewGuid().ToString("N").Substring(0, 8);
                string lines = cloud.GoogleLines(google, false);
                RepositoryInfo rep = new HandlerTests(mServer).NewRepository();
                // stored("srv" + id) returns a check for any key under that server's prefix, for
                // example "srvab12cd34/...".
                Func<string, Func<bool>> stored = server => () => google.ObjectNames("jetbucket").Any(n => n.StartsWith(server + "/"));

                cloud.WithJetConf(cloud.CacheLines(source, "w") + lines, (Action)(() =>
                {
                    // Object 7's data is written while the source's lines are in jet.conf; the
                    // poll waits until it is uploaded under the source's prefix.
                    cloud.SetData(rep.Id, 7L, Encoding.UTF8.GetBytes("copied"));
                    Assert.True(CloudProviderTests.Poll(stored("srv" + source)));
                }));
                cloud.WithJetConf(cloud.CacheLines(destination, "w") + lines, (Action)(() =>
                {
                    // The request names the source's server id, and carries the service's key JSON
                    // as Base64 credentials.
                    SyncRequest request = new SyncRequest
                    {
                        Provider = SyncRequest.StorageProvider.Google,
                        BucketName = "jetbucket",
                        ServerId = "srv" + source,
                        Base64Credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(google.ServiceAccountKeyJson()))
                    };
                    // The private builder is called through Call; one segment, object 7 segment 0,
                    // is requested, and exactly one request must return data.
                    using (var copy = (DatalayerFs.Cloud.IMigrateFromForeignCloud)Call(typeof(FsDatalayer), Datalayer.Fs(), "BuildMigrateFromForeignCloud", request))
                        Assert.Single(copy.MigrateAsync(0, rep.Id, new List<DataObjIdPlusSegment> { new DataObjIdPlusSegment(7, 0) },
                            Path.Combine(mServer.Dir, "w" + destination, "copy"), CancellationToken.None).Result.RequestsThatReturnedData);
                    // The copy counts only once the destination has uploaded the segment under its
                    // own prefix.
                    Assert.True(CloudProviderTests.Poll(stored("srv" + destination)), string.Join("\n", google.ObjectNames("jetbucket")));
                }));
            }
        }

        // On a collab import node an organization's folder is zipped and uploaded to jet.conf's
        // archiving bucket, reached at cloudbaseuri.
        [Fact]
        public void AnArchivedOrganizationsZipLandsInTheGoogleArchivingBucket()
        {
            using (var google = new GoogleCloudStorageStandIn("jetbucket"))
            {
                string jet = Path.Combine(mServer.Dir, "jet");
                // A random id from 1000 to 99999 makes it unlikely to hit a folder left by an
                // earlier run.
                uint orgId = (uint)Random.Shared.Next(1000, 100000);
                string orgDir = new StorageFilePaths(jet, null, null, null).GetOrganizationBasePath(orgId);
                Directory.CreateDirectory(orgDir);
                // The organization's usage.dat is written at the path CloudConfigFolder gives for
                // it.
                File.WriteAllText(Codice.CM.Server.Cloud.CloudConfigFolder.GetOrganizationFilePath(orgId, "usage.dat"), "usage");
                string confPath = ServerConf.Get().GetFsConfFilePath();
                string original = File.ReadAllText(confPath);
                // The archive runs with this server flag set; the finally block clears it again.
                ServerConf.Get().GetServerConfigData().IsCollabMigrationServer = true;
                try
                {
                    File.WriteAllText(confPath, original + "basepath=" + jet + "\ngooglecloudarchivingorgsbucket=jetbucket\n" +
                        new CloudProviderTests(mServer).GoogleLines(google, false));
                    var result = Codice.CM.Server.Archive.ArchiveOrganization.Archive(null, orgId, null);
                    Assert.True(result.Success, result.Message);
                    // The bucket must hold only one object, named after the organization folder
                    // with ".zip" added.
                    Assert.Equal(new[] { Path.GetFileName(orgDir) + ".zip" }, google.ObjectNames("jetbucket"));
                }
                finally
                {
                    ServerConf.Get().GetServerConfigData().IsCollabMigrationServer = false;
                    File.WriteAllText(confPath, original);
                    Directory.Delete(orgDir, true);
                    // Both the organization folder and any local zip left next to it are removed.
                    File.Delete(orgDir + ".zip");
                }
            }
        }

        // A private member of the code.
        static object Call(Type type, object target, string name, params object[] args)
        {
            // Only non-public methods are looked up, static or instance; Invoke passes args in
            // order, and returns null for a void method.
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
        }

        readonly StartedServer mServer;
    }
}
