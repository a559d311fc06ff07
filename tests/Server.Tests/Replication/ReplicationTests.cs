/*
 * Exercises replication and the git server on the shared started server. A second server is added
 * for a push and a pull back. The tests clone and push over git and http, and check the refusals
 * for replicating a repository into itself, pushing to a missing repository, and asking for an
 * unknown branch's new objects. The static helpers are internal and take ports explicitly. Remote
 * sets the call context's credentials before getting a remote service, Wait polls a replication
 * until it reaches a final state, and the git helpers run the git executable in fresh temporary
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using PlasticPipe;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Replication
{
    /// <summary>
    /// The server is shared across the "Server" collection, so each test names its repositories
    /// with NewName to avoid clashes.
    /// </summary>
    [Collection("Server")]
    public class ReplicationTests
    {
        public ReplicationTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public void ABranchPushedToAnotherServerIsPulledBack()
        {
            using (SecondServer other = new SecondServer())
            {
                IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
                RepositoryInfo src = repositories.CreateRepository(NewName("src"), RepositoryType.VCS);
                BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(src.Id);
                // A single commit gives changeset 1 on main, as asserted below.
                GitPushCommits("git", mServer.GitTcpPort, src.Name, "one");
                ChangesetInfo head = LastChangeset(mServer.Port, src.Id);
                Assert.Equal(1, head.ChangesetId);

                RepositoryInfo dst = Remote<IRepositoryHandler>(other.Port)
                    .CreateRepository(NewName("dst"), RepositoryType.VCS);
                // This points the destination repository at the second server's address, so the
                // push goes there.
                dst.SetExplicitResolvedServer("127.0.0.1:" + other.Port);

                IReplicationHandler replication = mServer.Remote<IReplicationHandler>();
                // StartPush returns a tracking Guid, which Wait polls until the replication
                // finishes or fails.
                ReplicationStatus pushed = Wait(replication, replication.StartPush(
                    src.Id, main, dst, Credentials(), false, true,
                    EnumReplicationSEIDTranslationMode.estmCopy, null));
                // Wait also returns on Error, so a null ErrorException is what shows the push
                // succeeded.
                Assert.Null(pushed.ErrorException);

                BranchInfo dstMain = Remote<IBranchHandler>(other.Port).GetMainBranch(dst.Id);
                // The same GUID on the second server shows the changeset was copied rather than
                // recreated.
                Assert.Equal(head.GUID, LastChangeset(other.Port, dst.Id).GUID);

                // The pull goes into a third, new repository on the first server.
                RepositoryInfo back = repositories.CreateRepository(NewName("back"), RepositoryType.VCS);
                ReplicationStatus pulled = Wait(replication, replication.StartFetch(
                    dst, dstMain, back.Id, Credentials(), false,
                    EnumReplicationSEIDTranslationMode.estmCopy, null));
                Assert.Null(pulled.ErrorException);
                Assert.Equal(head.GUID, LastChangeset(mServer.Port, back.Id).GUID);
            }
        }

        [Theory]
        [InlineData("git")]
        [InlineData("http")]
        public void GitClonesARepositoryFromTheGitServer(string protocol)
        {
            RepositoryInfo rep = mServer.Remote<IRepositoryHandler>()
                .CreateRepository(NewName("git"), RepositoryType.VCS);
            // The commits always go in over the git TCP port; only the clone's protocol varies.
            GitPushCommits("git", mServer.GitTcpPort, rep.Name, "one", "two");

            int port = protocol == "git" ? mServer.GitTcpPort : mServer.GitHttpPort;
            string dir = Path.Combine(Path.GetTempPath(), "clone-" + Guid.NewGuid().ToString("N"));
            Git(Path.GetTempPath(), "clone -q " + protocol + "://127.0.0.1:" + port + "/" + rep.Name + " " + dir);

            // a.txt holds the last commit's content.
            Assert.Equal("two", File.ReadAllText(Path.Combine(dir, "a.txt")));
        }

        // Over http each POST of the push is served on its own, without the GET's advertisement.
        [Theory]
        [InlineData("git")]
        [InlineData("http")]
        public void EachPushedGitCommitBecomesAChangesetOnMain(string protocol)
        {
            RepositoryInfo rep = mServer.Remote<IRepositoryHandler>()
                .CreateRepository(NewName("git"), RepositoryType.VCS);
            int port = protocol == "git" ? mServer.GitTcpPort : mServer.GitHttpPort;

            // Two commits become changesets 1 and 2, with 2's parent 1.
            GitPushCommits(protocol, port, rep.Name, "one", "two");

            ChangesetInfo head = LastChangeset(mServer.Port, rep.Id);
            Assert.Equal(2, head.ChangesetId);
            Assert.Equal(1, head.ParentId);
            // Trim drops any surrounding whitespace the imported comment carries.
            Assert.Equal("two", head.Comment.Trim());

            // A commit that does not build on the head is refused: the server asks for a merge.
            Exception stale = Assert.ThrowsAny<Exception>(
                () => GitPushCommits(protocol, port, rep.Name, "three"));
            Assert.Contains("MERGE_NEEDED: /main#2", stale.Message);
            // After the refused push, the head is still changeset 2.
            Assert.Equal(2, LastChangeset(mServer.Port, rep.Id).ChangesetId);
        }

        [Fact]
        public void ARepositoryIsNotReplicatedIntoItself()
        {
            RepositoryInfo rep = mServer.Remote<IRepositoryHandler>()
                .CreateRepository(NewName("same"), RepositoryType.VCS);
            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id);
            IReplicationHandler replication = mServer.Remote<IReplicationHandler>();

            // The refusal comes as an exception from StartFetch itself, not through a replication
            // status.
            CmException error = Assert.ThrowsAny<CmException>(() => replication.StartFetch(
                rep, main, rep.Id, Credentials(), false,
                EnumReplicationSEIDTranslationMode.estmCopy, null));
            Assert.Contains("ERROR_CANT_REPLICATE_SAME_REPOSITORY", error.Message);
        }

        [Fact]
        public void APushToARepositoryTheDestinationLacksEndsInError()
        {
            RepositoryInfo src = mServer.Remote<IRepositoryHandler>()
                .CreateRepository(NewName("src"), RepositoryType.VCS);
            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(src.Id);
            // RepId.Invalid and an empty Guid describe a repository never created on the started
            // server.
            RepositoryInfo missing = new RepositoryInfo(RepId.Invalid, NewName("missing"),
                "127.0.0.1:" + mServer.Port, Guid.Empty, RepositoryType.VCS, null);
            IReplicationHandler replication = mServer.Remote<IReplicationHandler>();

            ReplicationStatus status = Wait(replication, replication.StartPush(
                src.Id, main, missing, Credentials(), false, true,
                EnumReplicationSEIDTranslationMode.estmCopy, null));

            // This failure is reported through the polled status, not thrown by StartPush.
            Assert.Equal(EnumReplicationStatus.Error, status.Status);
            Assert.NotNull(status.ErrorException);
        }

        [Fact]
        public void NewObjectsInfoSkipsARequestedBranchTheRepositoryLacks()
        {
            RepositoryInfo rep = mServer.Remote<IRepositoryHandler>()
                .CreateRepository(NewName("sync"), RepositoryType.VCS);
            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id);
            SyncNewObjectsInfoRequest request = new SyncNewObjectsInfoRequest();
            // The request names main's real GUID and one random GUID the repository lacks.
            request.Branches = new List<Guid> { main.GUID, Guid.NewGuid() };

            SyncNewObjectsInfoResponse info = mServer.Remote<IReplicationHandler>().GetNewObjectsInfo(
                rep.Id, new SerializedSyncNewObjectsInfoRequest(request)).Data;

            // Only main comes back; the unknown branch is left out without an error.
            Assert.Equal(main.GUID, Assert.Single(info.Branches).GUID);
        }

        internal static ChangesetInfo LastChangeset(int port, RepId repId)
        {
            // This reads the head of main, the branch the git imports and replications in these
            // tests write to.
            BranchInfo main = Remote<IBranchHandler>(port).GetMainBranch(repId);
            return Remote<IItemHandler>(port).GetLastChangesetOnBranch(repId, main.Id);
        }

        // Commits of a.txt, one per content, pushed with Debian's git to the server's git
        // server, which imports each as a changeset on /main.
        internal static void GitPushCommits(
            string protocol, int port, string repository, params string[] contents)
        {
            string dir = Path.Combine(Path.GetTempPath(), "git-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The branch is named master here and pushed by that name below.
            Git(dir, "init -q -b master");
            foreach (string content in contents)
            {
                File.WriteAllText(Path.Combine(dir, "a.txt"), content);
                Git(dir, "add .");
                // The identity is given per command, so no git configuration is needed. The
                // content is also the commit message and is passed unquoted, so each content must
                // be a single word.
                Git(dir, "-c user.name=tester -c user.email=tester@localhost commit -q -m " + content);
            }
            GitPush(dir, protocol + "://127.0.0.1:" + port + "/" + repository, "master");
        }

        // The server refuses a push while it maps the repository's changesets in the background
        // ("try again later"): the push is tried again, as a user would.
        internal static void GitPush(string dir, string url, string refs)
        {
            // Only failures whose message contains "locked" are retried, and only while i is below
            // 50. That allows at most 51 attempts, about 5 seconds of sleep; any other failure
            // propagates at once.
            for (int i = 0; ; i++)
            {
                try
                {
                    // pack.window=0 sends objects without delta compression, and -f forces the
                    // push.
                    Git(dir, "-c pack.window=0 push -q -f " + url + " " + refs);
                    return;
                }
                catch (Exception e) when (i < 50 && e.Message.Contains("locked"))
                {
                    Thread.Sleep(100);
                }
            }
        }

        internal static void Git(string dir, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("git", args);
            info.WorkingDirectory = dir;
            info.RedirectStandardError = true;
            using (Process git = Process.Start(info))
            {
                // Standard error is read to the end before waiting, so git cannot block on a full
                // pipe. Its text goes into the failure message that GitPush and the merge test
                // look into.
                string error = git.StandardError.ReadToEnd();
                // Git gets 60 seconds to finish; on timeout the assertion fails with the command's
                // arguments.
                Assert.True(git.WaitForExit(60000), "git " + args);
                Assert.True(git.ExitCode == 0, "git " + args + ": " + error);
            }
        }

        /// <summary>
        /// Polls at most 600 times at 100 ms, about a minute. It returns the status on Finished,
        /// Error or Abandoned, and otherwise throws TimeoutException with the tracking id.
        /// </summary>
        internal static ReplicationStatus Wait(IReplicationHandler replication, Guid tr)
        {
            for (int i = 0; i < 600; i++)
            {
                ReplicationStatus status = replication.GetStatus(tr);
                if (status.Status == EnumReplicationStatus.OperationFinished ||
                    status.Status == EnumReplicationStatus.Error ||
                    status.Status == EnumReplicationStatus.OperationAbandoned)
                    return status;
                Thread.Sleep(100);
            }
            throw new TimeoutException("replication " + tr);
        }

        internal static Credentials Credentials()
        {
            // The credentials are built from the current user's name in name working mode.
            return new Credentials(
                new SEID(Environment.UserName, false), SEIDWorkingMode.NameWorkingMode);
        }

        internal static T Remote<T>(int port) where T : class
        {
            // The credentials are set on the current call context before every service lookup.
            CmCallContext.Current.SetCredentials(Credentials());
            return ServiceLocator.GetRemoteService<T>(
                PlasticServer.ParseForTesting("127.0.0.1:" + port));
        }

        internal static string NewName(string prefix)
        {
            // The prefix is followed by 8 hex characters, for example "src" becomes "src0f3a9c12".
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        readonly StartedServer mServer;
    }
}
