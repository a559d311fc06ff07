using System;
using System.IO;
using System.Linq;
using System.Reflection;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using DatalayerFs.Caches;
using Server.Tests.ServerCore;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Storage
{
    // The storage's maintenance jobs on the started server: backups, workspace retention and the
    // jettool commands.
    [Collection("Server")]
    public class MaintenanceTests
    {
        public MaintenanceTests(StartedServer server)
        {
            mServer = server;
        }

        // The shell's backupall schedules every repository of the organizations file for now; the
        // daily backup scheduler that jet.conf turns on runs the schedule (its thread's step once
        // its start delay is over) and uploads each repository to the cloud target jet.conf names.
        [Fact]
        public void ABackupScheduledFromTheShellIsUploadedByTheDailyScheduler()
        {
            RepositoryInfo rep = NewRepository("backup");
            new HandlerTests(mServer).CheckIn(rep, MainBranch(rep), 0, "a.txt", "backed up\n");
            string serverId = "bak" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string connection = Emulators.AzuriteConnectionString();
            string organizations = Path.Combine(mServer.Dir, "organizations.conf");
            File.WriteAllText(organizations, string.Empty);

            string confPath = ServerConf.Get().GetFsConfFilePath();
            string original = File.ReadAllText(confPath);
            Organizations.InitForTesting(organizations);
            try
            {
                File.WriteAllText(confPath, original + "basepath=" + JetDir + "\nenabledailybackups=true\n");
                Datalayer.Reload(SilentActiveAlertChannel.Instance);
                // The backup queue reads the target from jet.conf as each backup starts.
                File.AppendAllText(confPath, "serverid=" + serverId + "\ncloudconnectionstringazure=" + connection + "\n");

                DateTime now = DateTime.UtcNow;
                ServerConf.Get().GetServerConfigData().WorkspacesEnabled = true;
                string shell = (string)typeof(StorageTests).GetMethod("Shell", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { "backupall " + now.ToString("yyyy/MM/dd HH:mm") + " 0:15 15 -Execute" });
                Assert.Contains("Schedule information at", shell);

                object scheduler = Field(Datalayer_Fs(), "mBackupScheduler");
                scheduler.GetType().GetMethod("ProcessTodayBackups", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(scheduler, new object[] { now });

                var container = new Azure.Storage.Blobs.BlobServiceClient(connection).GetBlobContainerClient(serverId);
                Func<string, bool> uploaded = suffix =>
                    container.Exists().Value && container.GetBlobs().Any(b => b.Name.EndsWith(suffix));
                Assert.True(Poll(() => uploaded("changesets/changesets.dat") && uploaded("repositories.dat")));
            }
            finally
            {
                Organizations.ResetAfterTesting();
                File.WriteAllText(confPath, original);
                Datalayer.SetDatalayerParameters(JetDir, null, null, SilentActiveAlertChannel.Instance);
            }
        }

        // With workspaces on (server.conf), the datalayer starts the retention scheduler, and a
        // commit on a workspace schedules it: past the newest 10 changesets, the older ones but
        // the first are soft-deleted, and deleted once their revisions are gone.
        [Fact]
        public void WithWorkspacesOnACommitOnAWorkspaceSoftDeletesItsOldChangesets()
        {
            WithWorkspaceRetention(true, (workspace, changeset, repDir) =>
            {
                // Each commit schedules a run on the changesets there are by then; once the queue
                // is empty every run is over, whichever the checkins raced with.
                string deleted = JetTool(0, "lookfordeletedcsets", repDir);
                for (int i = 1; i <= 3; i++)
                    Assert.Contains("csId:" + i + ", parent:0", deleted);
                Assert.DoesNotContain("csId:4,", deleted);
                Assert.NotNull(mServer.Remote<IItemHandler>().GetChangesetTree(
                    workspace.Id, changeset, "/", TreeOptions.Recursive));
            });
        }

        // A run while a checkin is in progress (its changeset not complete yet, its revisions
        // written) leaves the revisions of that checkin alone. The checkins schedule no run here:
        // the shell's schedule-workspaces-retention does, once the newest changeset is incomplete.
        [Fact]
        public void AWorkspaceRetentionRunLeavesTheRevisionsOfACheckinInProgress()
        {
            WithWorkspaceRetention(false, (workspace, changeset, repDir) =>
            {
                ChangesetInfo inProgress = mServer.Remote<IItemHandler>().GetChangesetInfo(workspace.Id, changeset);
                Datalayer.GetTestOperationsExecutor().SetChangesetAsIncomplete(workspace.Id, (int)inProgress.Id);

                ServerConf.Get().GetServerConfigData().WorkspacesEnabled = true;
                string shell = (string)typeof(StorageTests).GetMethod("Shell", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { "schedule-workspaces-retention" });
                Assert.True(shell.Contains("OK. Scheduled"), shell);
                Assert.True(Poll(RetentionQueueIsEmpty));

                string deleted = JetTool(0, "lookfordeletedrevs", repDir);
                Assert.Contains("cset:2,", deleted);
                Assert.DoesNotContain("cset:" + changeset + ",", deleted);
            });
        }

        // A retention run registers its writes on the workspace, as a checkin does, so the
        // workspace counts as written since then.
        [Fact]
        public void AWorkspaceRetentionRunRegistersItsWritesOnTheWorkspace()
        {
            WithWorkspaceRetention(false, (workspace, changeset, repDir) =>
            {
                object activity = Field(Field(Datalayer_Fs(), "mRegisterWritingActivity"), "mWritingActivity");
                MethodInfo takeWrites = activity.GetType().GetMethod("GetWritingActivity", BindingFlags.NonPublic | BindingFlags.Instance);
                takeWrites.Invoke(activity, new object[] { DateTime.UtcNow });

                ServerConf.Get().GetServerConfigData().WorkspacesEnabled = true;
                string shell = (string)typeof(StorageTests).GetMethod("Shell", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { "schedule-workspaces-retention" });
                Assert.True(shell.Contains("OK. Scheduled"), shell);
                Assert.True(Poll(RetentionQueueIsEmpty));

                var writes = (System.Collections.Generic.Dictionary<uint, DatalayerFs.Serializers.RepositoryWritingActivityRow[]>)
                    takeWrites.Invoke(activity, new object[] { DateTime.UtcNow });
                Assert.True(writes.ContainsKey(0));
                Assert.Contains(writes[0], row => row.RepId.Equals(workspace.Id));
            });
        }

        // The blob mapping cache that reads build for a workspace is the one handed out for
        // updates.
        [Fact]
        public void AWorkspaceBlobMappingCacheBuiltForReadsIsTheOneGivenForUpdates()
        {
            ServerConf.Get().GetServerConfigData().WorkspacesEnabled = true;
            try
            {
                Datalayer.SetDatalayerParameters(JetDir, null, null, SilentActiveAlertChannel.Instance);
                RepositoryInfo workspace = mServer.Remote<IRepositoryHandler>().CreateRepository(
                    "wk" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.WorkspaceStorage);
                var mappings = (DatalayerFs.Caches.WorkspaceUvcsBlobMappingCache)Field(
                    Field(Datalayer_Fs(), "mGetWorkspaceUvcsBlobMappingCache"), "mWorkspaceUvcsBlobMappingCache");

                Assert.Same(mappings.GetRepositoryCache(0, workspace.Id), mappings.GetRepositoryCacheToUpdate(0, workspace.Id));
            }
            finally
            {
                ServerConf.Get().GetServerConfigData().WorkspacesEnabled = false;
                Datalayer.SetDatalayerParameters(JetDir, null, null, SilentActiveAlertChannel.Instance);
            }
        }

        // Cleaning half the caches by number drops the older repository's caches, then the caches
        // of its organization, which has no repository cached any more; the other organization,
        // whose repository is still cached, keeps its caches.
        [Fact]
        public void CleaningCachesByNumberDropsTheOrganizationsWithNoRepositoryCachedLeft()
        {
            var caches = new CachesContainer();
            caches.SetOrganizationCache(1, CachesContainer.OrganizationCache.Acl, "org 1");
            caches.SetOrganizationCache(2, CachesContainer.OrganizationCache.Acl, "org 2");
            System.Threading.Thread.Sleep(20);
            caches.SetRepositoryCache(1, new RepId(1), CachesContainer.RepositoryCache.Acl, "rep 1");
            System.Threading.Thread.Sleep(20);
            caches.SetRepositoryCache(2, new RepId(2), CachesContainer.RepositoryCache.Acl, "rep 2");

            caches.CleanByNumber(50);

            Assert.False(caches.TryGetOrganizationCache(1, CachesContainer.OrganizationCache.Acl, out string _));
            Assert.True(caches.TryGetOrganizationCache(2, CachesContainer.OrganizationCache.Acl, out string _));
        }

        // Workspaces on for a datalayer with the retention scheduler; 13 checkins on a new
        // workspace, each scheduling a run when bScheduleOnCommit; then waits for the queue.
        void WithWorkspaceRetention(bool bScheduleOnCommit, Action<RepositoryInfo, long, string> check)
        {
            ServerConf.Get().GetServerConfigData().WorkspacesEnabled = true;
            try
            {
                Datalayer.SetDatalayerParameters(JetDir, null, null, SilentActiveAlertChannel.Instance);
                RepositoryInfo workspace = mServer.Remote<IRepositoryHandler>().CreateRepository(
                    "wk" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.WorkspaceStorage);
                ServerConf.Get().GetServerConfigData().WorkspacesEnabled = bScheduleOnCommit;

                HandlerTests core = new HandlerTests(mServer);
                long changeset = 0;
                for (int i = 0; i < 13; i++)
                    changeset = core.CheckIn(workspace, MainBranch(workspace), changeset, "a.txt", "v" + i + "\n");

                Assert.True(Poll(RetentionQueueIsEmpty));
                check(workspace, changeset, Path.Combine(JetDir, "rep_" + workspace.Id.Id));
            }
            finally
            {
                ServerConf.Get().GetServerConfigData().WorkspacesEnabled = false;
                Datalayer.SetDatalayerParameters(JetDir, null, null, SilentActiveAlertChannel.Instance);
            }
        }

        // jettool dataintegrity on a copy of a repository: a repository without blobs yet has no
        // blobs.idx; once its index is gone the revisions whose data it held are reported.
        [Fact]
        public void JetToolDataIntegrityReportsTheRevisionsWhoseBlobsAreMissing()
        {
            string empty = CopyRepository(NewRepository("nodata"));
            Assert.Contains("Total: 0 revs without data (of 0 file revs)", JetTool(0, "dataintegrity", empty));

            RepositoryInfo rep = NewRepository("data");
            new HandlerTests(mServer).CheckIn(rep, MainBranch(rep), 0, "a.txt", "data\n");
            string copy = CopyRepository(rep);
            Assert.Contains("Total: 0 revs without data (of 1 file revs)", JetTool(0, "dataintegrity", copy));

            File.Delete(Path.Combine(copy, "blobs", "blobs.idx"));
            string output = JetTool(0, "dataintegrity", copy);
            Assert.Contains("Total: 1 revs without data (of 1 file revs)", output);
            Assert.Contains("Branch '/main' (Id:" + MainBranch(rep) + ")", output);
        }

        // The checks on a copy of a repository with one checkin, or with none yet: the files
        // that the datalayer writes on first use (blobs, trees, reviews, acl entries) are not there yet.
        [Theory]
        [InlineData("duplicatedguids", true, "Checked 10 guids")]
        [InlineData("listsequences", true, "acl.id: 1")]
        [InlineData("blobindexintegrity", true, "0 entries of 0")]
        [InlineData("validatetreerevs", false, "0 missing revisions for 1 child entries")]
        [InlineData("testchildrenread", false, "ReadFromMemoryMappedViewPointers. Time:")]
        [InlineData("validatecsetowners", false, "List of owners:")]
        [InlineData("cleanaclentries", true, "No acl entries were clean.")]
        public void JetToolChecksARepositoryWhateverFilesItHasYet(string command, bool bEmpty, string expected)
        {
            RepositoryInfo rep = NewRepository("tool");
            if (!bEmpty)
                new HandlerTests(mServer).CheckIn(rep, MainBranch(rep), 0, "a.txt", "checked\n");

            string output = JetTool(0, command, CopyRepository(rep));
            Assert.Contains(expected, output);
            Assert.DoesNotContain("Missing owner", output);
        }

        static string JetTool(int expectedExitCode, params string[] args)
        {
            Assert.Equal(expectedExitCode, SubcommandTests.Run(string.Empty, out string output,
                new[] { "jettool" }.Concat(args).ToArray()));
            return output;
        }

        // The server's files are copied while it runs: the tools read the copy.
        string CopyRepository(RepositoryInfo rep)
        {
            string source = Path.Combine(JetDir, "rep_" + rep.Id.Id);
            string destination = Path.Combine(mServer.Dir, "copies", "rep_" + rep.Id.Id);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(source, destination)));
                File.Copy(file, file.Replace(source, destination));
            }
            return destination;
        }

        static object Datalayer_Fs()
        {
            return typeof(Datalayer).GetMethod("Fs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        static bool Poll(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                System.Threading.Thread.Sleep(100);
            return condition();
        }

        long MainBranch(RepositoryInfo rep)
        {
            return mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).BranchId;
        }

        RepositoryInfo NewRepository(string prefix)
        {
            return mServer.Remote<IRepositoryHandler>().CreateRepository(
                prefix + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
        }

        string JetDir { get { return Path.Combine(mServer.Dir, "jet"); } }

        // Each scheduled run leaves a file in the queue until it is over.
        bool RetentionQueueIsEmpty()
        {
            string queue = Path.Combine(JetDir, "workspacesretentionqueue");
            return !Directory.Exists(queue) || Directory.GetFiles(queue).Length == 0;
        }

        readonly StartedServer mServer;
    }
}
