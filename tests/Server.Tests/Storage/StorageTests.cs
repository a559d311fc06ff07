/*
 * Integration tests for the storage layer of the server shared by the "Server" collection. Each
 * test writes through remote handlers, the shell, the loader tool or the purge stores, then reads
 * the data back after a datalayer reload or inspects the files on disk. WithJetConf ties most of
 * them together: it appends lines to the configuration file, reloads, runs the test body, then
 * restores both the file and the storage parameters, so the next test is back on the default
 * folder. Each test makes its own randomly suffixed repository so tests can share the server, and
 * Poll gives background work about thirty seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
using Codice.CM.Server.Shell;
using Server.Tests.ServerCore;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Storage
{
    /// <summary>
    /// xUnit injects the StartedServer shared by this collection into the constructor, and tests of
    /// classes in the same collection do not run in parallel.
    /// </summary>
    [Collection("Server")]
    public class StorageTests
    {
        public StorageTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public void DataWrittenThroughTheHandlersIsInTheJetFilesAfterTheDatalayerReloads()
        {
            // The branch is created under the start-up settings, before any reload, so the read
            // inside WithJetConf must come from what was written before the reload.
            RepositoryInfo rep = CreateRepository("stor");

            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            BranchInfo main = branches.GetMainBranch(rep.Id);
            BranchInfo child = branches.CreateBranch(new BranchInfo("task1")
            {
                RepId = rep.Id, ParentBranch = main.BranchId, Changeset = 0, Comment = "a task"
            });

            // An empty line list still appends the basepath and reloads, pointing the datalayer at
            // the same jet folder again.
            WithJetConf(string.Empty, () =>
            {
                BranchInfo read = mServer.Remote<IBranchHandler>().GetBranchInfoByName(rep.Id, "/main/task1");
                Assert.Equal(child.BranchId, read.BranchId);
                Assert.Equal("a task", read.Comment);
            });
            // This runs after WithJetConf has restored the storage; for repository 5 the path
            // would be jet/rep_5/branches/names.dat under the server directory.
            Assert.True(File.Exists(Path.Combine(JetDir, "rep_" + rep.Id.Id, "branches", "names.dat")));
        }

        [Fact]
        public void FileDataSetThroughTheItemHandlerReadsBackAfterTheDatalayerReloads()
        {
            RepositoryInfo rep = CreateRepository("blob");
            byte[] content = System.Text.Encoding.UTF8.GetBytes("file content " + rep.Id.Id);

            // Revision 7 is used for both the write and the read; the content includes the
            // repository id, so bytes from another repository would not match.
            SetData(rep.Id, 7, content);

            WithJetConf(string.Empty, () => Assert.Equal(content, GetData(rep.Id, 7)));
        }

        [Fact]
        public void WithAzureInJetConfTheFileDataGoesToTheBlobContainerAndReadsBackFromIt()
        {
            // The server id is also the blob container name checked below, and its eight random
            // hex characters keep runs apart in a shared emulator.
            string connection = Emulators.AzuriteConnectionString();
            string serverId = "srv" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var container = new Azure.Storage.Blobs.BlobServiceClient(connection).GetBlobContainerClient(serverId);

            // The upload predicate holds only once the container exists and lists at least one
            // blob.
            CloudRoundTrip(serverId, "cloudconnectionstringazure=" + connection + "\n",
                () => container.Exists().Value && container.GetBlobs().Any());
        }

        [Fact]
        public void WithS3InJetConfTheFileDataGoesToTheBucketAndReadsBackFromIt()
        {
            string endpoint = Emulators.S3rverEndpoint("jetbucket");
            // ForcePathStyle puts the bucket in the URL path, as the local emulator expects; the
            // S3RVER pair matches the key lines written to jet.conf.
            var s3 = new Amazon.S3.AmazonS3Client("S3RVER", "S3RVER",
                new Amazon.S3.AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true });

            // Set before CloudRoundTrip reloads the datalayer so the AWS client used by the server
            // resolves the emulator endpoint, and cleared in finally so later tests do not inherit
            // it.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", endpoint);
            try
            {
                // S3Objects can be null for an empty listing; the null-conditional then makes the
                // comparison false, so Poll keeps waiting.
                CloudRoundTrip("srv" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    "cloudaccesskeyids3=S3RVER\ncloudsecretaccesskeys3=S3RVER\n" +
                    "cloudregions3=us-east-1\ncloudbuckets3=jetbucket\n",
                    () => s3.ListObjectsV2Async(new Amazon.S3.Model.ListObjectsV2Request
                        { BucketName = "jetbucket" }).Result.S3Objects?.Count > 0);
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", null);
            }
        }

        // With the provider's lines in jet.conf, data set through the item handler goes to the
        // write cache, is uploaded (bUploaded turns true, the write cache empties), and reads back
        // from the cloud.
        void CloudRoundTrip(string serverId, string providerLines, Func<bool> bUploaded)
        {
            // The folders are named per server id under the server directory, so caches from one
            // run never mix with another's.
            string writeCache = Path.Combine(mServer.Dir, "writecache-" + serverId);

            // The repository is created inside the reload so it lives in the cloud-backed storage
            // these lines configure: server id, provider, write cache, read cache and
            // delete-request folder.
            WithJetConf(
                "serverid=" + serverId + "\n" + providerLines +
                "cloudblobwritecache=" + writeCache + "\n" +
                "cloudblobreadcache=" + Path.Combine(mServer.Dir, "readcache-" + serverId) + "\n" +
                "cloudblobdeleterequestsstoragepath=" + Path.Combine(mServer.Dir, "deletes-" + serverId) + "\n",
                () =>
                {
                    RepositoryInfo rep = CreateRepository("cloud");
                    byte[] content = System.Text.Encoding.UTF8.GetBytes("cloud content " + serverId);
                    SetData(rep.Id, 7, content);

                    // The order matters: first the blob reaches the cloud, then the write cache
                    // empties, and only after that is the data read back, so no copy remains in
                    // the write cache.
                    Assert.True(Poll(bUploaded));
                    Assert.True(Poll(() => !Directory.EnumerateFiles(writeCache, "*", SearchOption.AllDirectories).Any()));
                    Assert.Equal(content, GetData(rep.Id, 7));
                });
        }

        [Fact]
        public void TwoCloudProvidersInJetConfFailTheReloadAndTheStoragePutBackServesAgain()
        {
            // The file is edited by hand instead of through WithJetConf because this reload is
            // expected to throw.
            string confPath = ServerConf.Get().GetFsConfFilePath();
            string original = File.ReadAllText(confPath);
            try
            {
                // An Azure connection string and the S3 key lines together make two providers,
                // which the reload must refuse.
                File.WriteAllText(confPath, original + "basepath=" + JetDir + "\nserverid=srv2\n" +
                    "cloudconnectionstringazure=" + Emulators.AzuriteConnectionString() + "\n" +
                    "cloudaccesskeyids3=S3RVER\ncloudsecretaccesskeys3=S3RVER\ncloudregions3=us-east-1\ncloudbuckets3=b\n");

                Exception error = Assert.ThrowsAny<Exception>(() => Datalayer.Reload(SilentActiveAlertChannel.Instance));
                Assert.Contains("More than one cloud provider", error.Message);
            }
            finally
            {
                // The file is restored first, then the datalayer is re-pointed at the jet folder,
                // the same recovery WithJetConf uses.
                File.WriteAllText(confPath, original);
                Datalayer.SetDatalayerParameters(JetDir, null, null, SilentActiveAlertChannel.Instance);
            }

            // A repository can still be created after the restore, which shows the failed reload
            // left the storage usable.
            Assert.NotNull(CreateRepository("after"));
        }

        [Fact]
        public void AJetConfLineThatDoesNotParseGivesTheDefaultsForTheWholeFile()
        {
            string conf = Path.Combine(mServer.Dir, "bad-jet.conf");
            // "many" is not a number, so the parser drops the whole file, valid basepath line
            // included; BasePath comes back as the fallback "/default", not "/elsewhere".
            File.WriteAllText(conf, "basepath=/elsewhere\nmaxcachedtrees=many\n");

            Assert.Equal("/default", DatalayerFs.FsConfParser.ParseFile(conf, "/default").BasePath);
        }

        [Fact]
        public void AJetConfWithNoDataFileSizeLimitIsWrittenBackWithNoLimit()
        {
            string conf = Path.Combine(mServer.Dir, "nolimit-jet.conf");
            // The parsed settings are written back and parsed again, so a datafilesize of 0 must
            // survive the round trip as long.MaxValue rather than become a real size.
            File.WriteAllText(conf, "basepath=/elsewhere\ndatafilesize=0\n");

            DatalayerFs.FsConfParser.WriteFile(conf, DatalayerFs.FsConfParser.ParseFile(conf, "/default"));

            Assert.Equal(long.MaxValue, DatalayerFs.FsConfParser.ParseFile(conf, "/default").BlobDataFileMaxSize);
        }

        [Fact]
        public void JettoolReadsTheRevisionsTheServerWroteAndUsageNeedsAPath()
        {
            RepositoryInfo rep = CreateRepository("jettool");

            // Both jettool checks run on the folder the server just wrote; a new repository has no
            // deleted revisions, hence the total of 0.
            string output = Run(() => LoaderApp.Main(new[] { "jettool", "lookfordeletedrevs", Path.Combine(JetDir, "rep_" + rep.Id.Id) }), 0);
            Assert.Contains("TOTAL deleted revisions: 0", output);
            Run(() => LoaderApp.Main(new[] { "jettool", "validaterevisionindex", Path.Combine(JetDir, "rep_" + rep.Id.Id) }), 0);

            // Without the path argument the tool prints its usage text and exits with 1.
            Assert.Contains("dataintegrity <repobasepath>", Run(() => LoaderApp.Main(new[] { "jettool", "dataintegrity" }), 1));
        }

        /// <summary>
        /// Console.Out is swapped for a buffer during the call and restored in finally even when
        /// the assertion fails; the failure message carries the exit code and everything printed.
        /// </summary>
        static string Run(Func<int> main, int expectedExitCode)
        {
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetOut(output);
                int exitCode = main();
                Assert.True(expectedExitCode == exitCode, exitCode + ": " + output);
            }
            finally
            {
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        /// <summary>
        /// 300 tries with 100 ms sleeps give a condition about 30 seconds to become true; it is
        /// checked before each sleep, and false means it never held.
        /// </summary>
        static bool Poll(Func<bool> condition)
        {
            for (int i = 0; i < 300; i++)
            {
                if (condition())
                    return true;
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        void SetData(RepId repId, long revId, byte[] content)
        {
            // The whole content is sent as a single segment, flagged as the last one.
            mServer.Remote<IItemHandler>().SetObjectData(repId, revId,
                new ObjectDataInfo { Id = revId, Data = content, bLastSegment = true }, 0);
        }

        byte[] GetData(RepId repId, long revId)
        {
            // Requests only the enData kind for the one revision.
            DataPacket packet = mServer.Remote<IItemHandler>().GetObjectsData(
                repId, new[] { revId }, new[] { EnumDataType.enData }, new ulong[] { 0 });
            PacketFileReader reader = packet.GetReader();
            try
            {
                // An empty packet gives null, which fails Assert.Equal against the expected bytes;
                // the reader is closed in finally either way.
                return reader.Eof() ? null : reader.ReadFileData().Data;
            }
            finally
            {
                reader.CloseRead();
            }
        }

        /// <summary>
        /// In the third case the only branch with comment 'to find' is named found, so negating the
        /// name leaves nothing and the expected list is empty; the fourth case expects ilike to
        /// match regardless of case.
        /// </summary>
        [Theory]
        [InlineData("find branch where name = 'found'", "/main/found")]
        [InlineData("find branch where name like 'fo%' and comment = 'to find'", "/main/found")]
        [InlineData("find branch where not name = 'found' and comment = 'to find'", null)]
        [InlineData("find branch where name ilike 'FOUND'", "/main/found")]
        public void AFindQueryRunsThroughTheServerFindConditions(string find, string expected)
        {
            RepositoryInfo rep = CreateRepository("find");
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            branches.CreateBranch(new BranchInfo("found")
            {
                RepId = rep.Id, ParentBranch = branches.GetMainBranch(rep.Id).BranchId, Changeset = 0, Comment = "to find"
            });

            // Naming the test's repository in the query limits results to it, so branches from
            // other cases of this theory are not returned.
            Query query = Codice.Client.BaseCommands.Find.FindQueryParser.Parse(
                find + " on repositories '" + rep.Name + "'", null, null);
            // The result arrives as an untyped list and is cast to BranchInfo to compare branch
            // names.
            var found = ((System.Collections.IList)mServer.Remote<IItemHandler>().ExecuteSimpleQuery(rep.Id, query))
                .Cast<BranchInfo>().Select(b => b.BranchName).ToList();

            Assert.Equal(expected == null ? new string[0] : new[] { expected }, found);
        }

        [Fact]
        public void WithDeletionOnScheduleADeletedRepositoryIsKeptUntilTheSchedulerErasesItsFolder()
        {
            // These lines hand repository deletion over to the scheduler; the test then waits for
            // the scheduler to remove the folder.
            WithJetConf("deletereposonschedule=true\ndeletereposonschedulegraceperioddays=-9127\n", () =>
            {
                RepositoryInfo rep = CreateRepository("sched");
                string repDir = Path.Combine(JetDir, "rep_" + rep.Id.Id);

                mServer.Remote<IRepositoryHandler>().DeleteRepository(rep.Id);

                // The repository leaves the list at once, while its folder stays on disk until the
                // scheduler erases it, which Poll waits for.
                Assert.DoesNotContain(rep.Name, mServer.Remote<IRepositoryHandler>()
                    .GetRepositoryList(RepositoryType.VCS).Select(r => r.Name));
                Assert.True(Poll(() => !Directory.Exists(repDir)));
            });
        }

        // The protocol serves no purge calls (the cloud web API does), so the request goes to the
        // running server's purge store, as its item handler puts it; the server's queues calculate
        // and run it.
        [Fact]
        public void APurgeRequestIsCalculatedByTheServerQueuesAndThenRuns()
        {
            RepositoryInfo rep = CreateRepository("purge");
            Guid purgeId = Guid.NewGuid();

            // One file-type rule for .txt, dated a day after now, with the current user as owner.
            PurgeStoreFactory.Get().SavePurgeRequest(0, rep.Id, purgeId, new List<PurgeFileTypeRequest> {
                new PurgeFileTypeRequest(".txt", DateTime.UtcNow.AddDays(1)) }, new SEID(Environment.UserName, false));

            // The request reaches ReadyToPurge only after the server queue has calculated it; the
            // assertion message prints the last status seen.
            Assert.True(Poll(() => PurgeStatusOf(purgeId) == PurgeStatus.ReadyToPurge), PurgeStatusOf(purgeId).ToString());
            // The run is requested only after the calculation finishes, and Poll then waits for
            // completion.
            Assert.True(PurgeStoreFactory.Get().RunPurgeRequest(0, purgeId, DateTime.UtcNow));
            Assert.True(Poll(() => PurgeStatusOf(purgeId) == PurgeStatus.PurgeCompleted), PurgeStatusOf(purgeId).ToString());
        }

        // Each request is saved with the time it was saved, so the history lists the newer first.
        [Fact]
        public void PurgeRequestsAreListedNewestFirstByTheTimeTheyWereSaved()
        {
            RepositoryInfo rep = CreateRepository("purgetime");
            // before is taken ahead of both saves, so the first request's start timestamp must
            // fall between it and the moment of the check.
            DateTime before = DateTime.UtcNow;
            Guid first = Guid.NewGuid();
            Guid second = Guid.NewGuid();
            foreach (Guid purgeId in new[] { first, second })
                PurgeStoreFactory.Get().SavePurgeRequest(0, rep.Id, purgeId, new List<PurgeFileTypeRequest> {
                    new PurgeFileTypeRequest(".txt", DateTime.UtcNow.AddDays(1)) }, new SEID(Environment.UserName, false));

            // Descending order must put the second request, saved later, at a lower index than the
            // first.
            List<PurgeHistoryEntry> history = PurgeQueryFactory.Get().GetPurgeHistory(
                0, 0, 0, OrderType.Desc, PurgeHistoryOptions.None);

            Assert.True(history.FindIndex(p => p.Id == second) < history.FindIndex(p => p.Id == first));
            Assert.InRange(history.Single(p => p.Id == first).StartUtcTimeStamp, before, DateTime.UtcNow);
        }

        /// <summary>
        /// Reads only the Status of the report for the given request.
        /// </summary>
        static PurgeStatus PurgeStatusOf(Guid purgeId)
        {
            return PurgeQueryFactory.Get().GetPurgeReport(0, purgeId, PurgeReportOptions.None).Status;
        }

        [Fact]
        public void VerifyJetIntegrityFromTheShellReportsAZeroedRowOnlyOnceTheFileIsCorrupt()
        {
            RepositoryInfo rep = CreateRepository("verify");
            string report = Path.Combine(mServer.Dir, "verify-" + rep.Id.Id + ".txt");
            // The shell command takes 0, the repository id and the path of the report file to
            // write.
            string command = "verify-jet-integrity 0 " + rep.Id.Id + " " + report;

            string branchesFile = Path.Combine(JetDir, "rep_" + rep.Id.Id, "branches", "branches.dat");

            // On an intact repository the check writes no report file at all; the file appears
            // only when something is found.
            Shell(command);
            Assert.False(File.Exists(report));

            // Zeroing the branch rows is what makes the second run of the check find a problem.
            ZeroRows(branchesFile);

            // The same ZeroedStruct entry must appear both in the shell output and in the report
            // file.
            Assert.Contains("ZeroedStruct;" + branchesFile + ";10", Shell(command));
            Assert.Contains("ZeroedStruct;" + branchesFile + ";10", File.ReadAllText(report));
        }

        // The check reads the rows of a tree, of secured items with tags and of a subscription as
        // they are written, so a repository with each of them checks clean.
        [Fact]
        public void VerifyJetIntegrityFindsNothingWrongInARepositoryWithAFileSecuredItemsAndASubscription()
        {
            RepositoryInfo rep = CreateRepository("verifyrows");
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            long main = branches.GetMainBranch(rep.Id).BranchId;
            // CheckIn gives a changeset with one file, and the task branch starts from it, so the
            // repository has a tree and a second branch to check.
            long changeset = new HandlerTests(mServer).CheckIn(rep, main, 0, "a.txt", "checked\n");
            long task = branches.CreateBranch(new BranchInfo("task")
            {
                RepId = rep.Id, ParentBranch = main, Changeset = changeset
            }).BranchId;
            SEID owner = new SEID(Environment.UserName, false);
            // One secured item per branch, each with its own text.
            DataStoreFactory.GetSecuredItemStore().GetIdOrCreateSecuredItem(0, rep.Id, 1, main, "secured on main", 0, owner);
            DataStoreFactory.GetSecuredItemStore().GetIdOrCreateSecuredItem(0, rep.Id, 2, task, "secured on task", 0, owner);
            SubscriptionStoreFactory.Get().CreateSubscription(0, rep.Id, SubscriptionType.Reviews, owner);
            string report = Path.Combine(mServer.Dir, "verify-" + rep.Id.Id + ".txt");

            string output = Shell("verify-jet-integrity 0 " + rep.Id.Id + " " + report);

            // No report file means the check found nothing; the shell output goes into the failure
            // message.
            Assert.False(File.Exists(report), output);
        }

        // Runs the "shell" subcommand against the started server (this process's channel) and
        // returns what it printed.
        internal static string Shell(string command)
        {
            // Inactive channels are purged first so the list holds only live processes, and this
            // process's channel is found by its process id.
            ShellChannel.PurgeInactiveChannels();
            var channels = ShellChannel.GetAllChannels();
            int index = channels.FindIndex(c => c.Get() == Environment.ProcessId.ToString());
            // With more than one channel the shell first asks which one to use, and the answer is
            // the 1-based position; for this process at index 1 of three, the input is "2", then
            // the command, then exit.
            string input = (channels.Count > 1 ? (index + 1) + "\n" : string.Empty) + command + "\nexit\n";

            // Both console streams are swapped and restored in finally, so a failing shell run
            // does not leave the console redirected.
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                Assert.Equal(0, LoaderApp.Main(new[] { "shell" }));
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        // Zeroes the rows of a memory-mapped .dat file: header of version (2 bytes) and used
        // length (8 bytes), then the rows.
        static void ZeroRows(string path)
        {
            // FileShare.ReadWrite allows opening the file while the server still has it open.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                BinaryReader reader = new BinaryReader(file);
                // After the 8-byte length is read the position is 10, so the write starts just
                // past the header and runs to the used length; a used length of 50 writes 40 zero
                // bytes.
                file.Position = 2;
                long length = reader.ReadInt64();
                file.Write(new byte[length - 10], 0, (int)(length - 10));
            }
        }

        string JetDir { get { return Path.Combine(mServer.Dir, "jet"); } }

        // Reloads the datalayer from the shipped jet.conf pointed at the server's storage folder,
        // plus the given lines; then puts back the file and the storage the start set up.
        void WithJetConf(string lines, Action action)
        {
            // The path comes from the server configuration, so the test edits the file the
            // datalayer reads on reload.
            string confPath = ServerConf.Get().GetFsConfFilePath();
            string original = File.ReadAllText(confPath);
            try
            {
                // The basepath goes after the original content, and the extra lines follow it.
                File.WriteAllText(confPath, original + "basepath=" + JetDir + "\n" + lines);
                Datalayer.Reload(SilentActiveAlertChannel.Instance);
                action();
            }
            finally
            {
                File.WriteAllText(confPath, original);
                // Instead of reloading from the restored file, the datalayer is pointed straight
                // back at JetDir.
                Datalayer.SetDatalayerParameters(JetDir, null, null, SilentActiveAlertChannel.Instance);
            }
        }

        RepositoryInfo CreateRepository(string prefix)
        {
            // Eight hex characters from a new GUID make each name unique, so the prefix "stor"
            // gives a name such as stor followed by eight hex digits.
            return mServer.Remote<IRepositoryHandler>().CreateRepository(
                prefix + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
        }

        /// <summary>
        /// The shared server, used for its remote handlers and its directory.
        /// </summary>
        readonly StartedServer mServer;
    }
}
