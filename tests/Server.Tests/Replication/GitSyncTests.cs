/*
 * Tests the server's git sync. Bare git repositories are built in temp folders and pushed to a
 * repository's git url on the server's git TCP port, and the test checks the changesets, labels
 * and file modes the server made from them through its remote handlers. Export back is checked by
 * replicating branches into a fresh repository and waiting until its git server lists master. That
 * master is fetched into the bare repository as 'exported', so its trees, parents and subjects can
 * be compared with what was pushed. Every git helper call fails the test on a nonzero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server.CloudWorkspace.Git;
using Codice.Utils.Buffers;
using Server.Tests.ServerCore;
using Server.Tests.Start;
using Xunit;

using static Server.Tests.Replication.ReplicationTests;

namespace Server.Tests.Replication
{
    /// <summary>
    /// Classes in the "Server" collection don't run in parallel with each other, and they share the
    /// StartedServer that xUnit passes to the constructor.
    /// </summary>
    [Collection("Server")]
    public class GitSyncTests
    {
        public GitSyncTests(StartedServer server)
        {
            mServer = server;
        }

        // A bare repository with two commits and an annotated tag is synced into a repository of
        // the server through its git server (commits to changesets, the tag to a label); the
        // repository's changesets, replicated into one that git never wrote, are exported back.
        [Fact]
        public void ABareRepositoryIsSyncedInAndExportedBack()
        {
            // Two commits of a.txt with subjects "one" and "two"; the asserts expect them as
            // changesets 1 and 2.
            string bare = NewBareRepository("one", "two");
            // The identity is given with -c, so the annotated tag can be made without any git user
            // config; its message "release" is what the label's comment must carry.
            Git(bare, "-c user.name=tester -c user.email=tester@localhost tag -a v1 -m release master");

            RepositoryInfo rep = mServer.Remote<IRepositoryHandler>().CreateRepository(NewName("sync"), RepositoryType.VCS);
            // The branch and the tag go in one push; the tag has to reach the server to become the
            // v1 label.
            GitPush(bare, GitUrl(rep), "refs/heads/master refs/tags/v1");

            ChangesetInfo head = LastChangeset(mServer.Port, rep.Id);
            Assert.Equal(2, head.ChangesetId);
            MarkerInfo label = mServer.Remote<IMarkerHandler>().GetMarkerInfoByName(rep.Id, "v1");
            Assert.Equal(head.ChangesetId, label.Changeset);
            // Trim allows for the newline that git ends a tag message with.
            Assert.Equal("release", label.Comment.Trim());

            // Only the main branch is exported back here.
            ExportThroughACopy(bare, rep, mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id));
            // Git tree ids depend only on content, so equal trees show the exported snapshot
            // matches master even though the exported commit ids may differ.
            Assert.Equal(GitOutput(bare, "rev-parse master^{tree}"),
                GitOutput(bare, "rev-parse exported^{tree}"));
            Assert.Equal("two", GitOutput(bare, "log -1 --format=%s exported"));
        }

        // A tag pushed again at another commit moves its label there.
        [Fact]
        public void ATagPushedAgainMovesItsLabel()
        {
            string bare = NewBareRepository("one", "two");
            // A lightweight tag on "one", the first commit, so the label starts at changeset 1.
            Git(bare, "tag v1 master~1");
            RepositoryInfo rep = mServer.Remote<IRepositoryHandler>().CreateRepository(NewName("tag"), RepositoryType.VCS);
            GitPush(bare, GitUrl(rep), "refs/heads/master refs/tags/v1");
            IMarkerHandler markers = mServer.Remote<IMarkerHandler>();
            Assert.Equal(1, markers.GetMarkerInfoByName(rep.Id, "v1").Changeset);

            // The tag is moved locally with -f, and then only its ref is pushed.
            Git(bare, "tag -f v1 master");
            GitPush(bare, GitUrl(rep), "refs/tags/v1");

            Assert.Equal(2, markers.GetMarkerInfoByName(rep.Id, "v1").Changeset);
            // The move must update the existing label, not add a second one.
            Assert.Single(markers.GetMarkerList(rep.Id));
        }

        // A merge exported back keeps both parents, its source first mapped.
        [Fact]
        public void AMergeIsExportedBackWithBothParents()
        {
            string bare = NewBareRepository("one");
            // NewBareRepository leaves its work clone next to the bare repository, under the same
            // temp folder.
            string work = Path.Combine(Path.GetDirectoryName(bare), "work");
            // The feature branch starts from "one" and adds b.txt, while master adds "two" on
            // a.txt, so the two branches diverge.
            Git(work, "checkout -q -b feature");
            Commit(work, "b.txt", "feature");
            Git(work, "checkout -q master");
            Commit(work, "a.txt", "two");
            // --no-ff keeps a real merge commit; its first parent is master's "two" and its second
            // is feature.
            Git(work, "-c user.name=tester -c user.email=tester@localhost merge -q --no-ff -m merged feature");
            RepositoryInfo rep = mServer.Remote<IRepositoryHandler>().CreateRepository(NewName("merge"), RepositoryType.VCS);
            // The push comes from the work clone, because the merge exists only there; both
            // branches are sent.
            GitPush(work, GitUrl(rep), "master feature");

            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            // Feature is replicated before main, so the merge's source changeset is in the copy
            // before the merge that refers to it.
            ExportThroughACopy(bare, rep,
                branches.GetBranchInfoByName(rep.Id, "/main/feature"), branches.GetMainBranch(rep.Id));
            Assert.Equal(GitOutput(work, "rev-parse master^{tree}"), GitOutput(bare, "rev-parse exported^{tree}"));
            // master^2 is the merge's second parent, so this checks the exported merge kept
            // feature as that parent.
            Assert.Equal(GitOutput(work, "rev-parse master^2^{tree}"), GitOutput(bare, "rev-parse exported^2^{tree}"));
            // The full subject lists must match, in the same order.
            Assert.Equal(GitOutput(work, "log --format=%s master"), GitOutput(bare, "log --format=%s exported"));
        }

        // The branches are replicated into a new repository, whose changesets git never wrote; the
        // server maps them in the background and its master is fetched into 'exported'.
        void ExportThroughACopy(string bare, RepositoryInfo rep, params BranchInfo[] branches)
        {
            // Changesets replicated into this new repository were never written by git, so the
            // server has to map them to git commits itself.
            RepositoryInfo copy = mServer.Remote<IRepositoryHandler>().CreateRepository(NewName("copy"), RepositoryType.VCS);
            // Replication resolves the copy to this same server by its port.
            copy.SetExplicitResolvedServer("127.0.0.1:" + mServer.Port);
            IReplicationHandler replication = mServer.Remote<IReplicationHandler>();
            foreach (BranchInfo branch in branches)
            {
                // Each branch is pushed in turn with estmCopy translation mode, and the test waits
                // for it to end; the push must report no error.
                ReplicationStatus pushed = Wait(replication, replication.StartPush(rep.Id, branch, copy,
                    Credentials(), false, true, EnumReplicationSEIDTranslationMode.estmCopy, null));
                Assert.Null(pushed.ErrorException);
            }

            // The background mapping is polled with ls-remote up to 300 times, 100 ms apart (about
            // 30 seconds), until the copy advertises refs/heads/master.
            for (int i = 0; i < 300 && !GitOutput(bare, "ls-remote " + GitUrl(copy)).Contains("refs/heads/master"); i++)
                Thread.Sleep(100);
            // The refspec writes the copy's master into a local branch 'exported', leaving the
            // bare repository's own master untouched for comparison.
            Git(bare, "fetch -q " + GitUrl(copy) + " master:refs/heads/exported");
        }

        /// <summary>
        /// Writes the file, stages everything and commits with the content as the subject. Git
        /// arguments are split on spaces, so the content must be a single word.
        /// </summary>
        static void Commit(string work, string file, string content)
        {
            File.WriteAllText(Path.Combine(work, file), content);
            Git(work, "add .");
            Git(work, "-c user.name=tester -c user.email=tester@localhost commit -q -m " + content);
        }

        /// <summary>
        /// Repositories are addressed by name on the server's git TCP port.
        /// </summary>
        string GitUrl(RepositoryInfo rep)
        {
            return "git://127.0.0.1:" + mServer.GitTcpPort + "/" + rep.Name;
        }

        /// <summary>
        /// Builds a unique temp folder holding a work clone and a bare repository, both on master.
        /// Each content overwrites a.txt in one commit, and master is then pushed to the bare
        /// repository, whose path is returned.
        /// </summary>
        static string NewBareRepository(params string[] contents)
        {
            string dir = Path.Combine(Path.GetTempPath(), "gitsync-" + Guid.NewGuid().ToString("N"));
            string work = Path.Combine(dir, "work");
            string bare = Path.Combine(dir, "bare.git");
            Directory.CreateDirectory(work);
            Git(dir, "init -q --bare -b master " + bare);
            Git(work, "init -q -b master");
            foreach (string content in contents)
                Commit(work, "a.txt", content);
            Git(work, "push -q " + bare + " master");
            return bare;
        }

        // An executable file changed in a git workspace is staged in the git index that its
        // publish commits with the executable mode.
        [Fact]
        public void AChangedExecutableFileIsStagedWithItsExecutableMode()
        {
            // Checks in run.sh on main and looks up its revision in that changeset's tree.
            HandlerTests handlers = new HandlerTests(mServer);
            RepositoryInfo rep = handlers.NewRepository();
            long cset = handlers.CheckIn(
                rep, mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id, 0, "run.sh", "echo\n");
            RevisionInfo rev = mServer.Remote<IItemHandler>().GetChangesetTree(rep.Id, cset, "/", TreeOptions.Recursive)
                .GetChildByName("run.sh", StringComparison.Ordinal).RevInfo;

            // A fresh git repository under the server's folder serves as the index that the
            // difference is applied to.
            string index = Path.Combine(mServer.Dir, "index-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(index);
            Git(index, "init -q");

            // A single changed difference for /run.sh, with the mode value given to DiffChanged,
            // is applied to that index. GetResult blocks until the asynchronous apply ends and
            // rethrows its exception.
            ApplyDiffsToGitIndex.ApplyAsync(0, rep.Id, cset,
                new List<Difference> { new DiffChanged(rev, 493, "/run.sh", -1, Difference.DiffNodeStatus.Changed) },
                null, index, null, FlexibleBufferPool.Shared, new SEID(Environment.UserName, false))
                .GetAwaiter().GetResult();

            // ls-files -s prints the mode, object id, stage and path; the mode field must be git's
            // executable file mode.
            Assert.StartsWith("100755 ", GitOutput(index, "ls-files -s run.sh"));
        }

        /// <summary>
        /// Runs git in the given folder. Standard output is read to its end before WaitForExit, so
        /// a full pipe can't stall the process. A nonzero exit fails the test with the arguments as
        /// the message, and the trimmed output lets callers compare single values.
        /// </summary>
        static string GitOutput(string dir, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("git", args);
            info.WorkingDirectory = dir;
            info.RedirectStandardOutput = true;
            using (Process git = Process.Start(info))
            {
                string output = git.StandardOutput.ReadToEnd();
                git.WaitForExit();
                Assert.True(git.ExitCode == 0, "git " + args);
                return output.Trim();
            }
        }

        readonly StartedServer mServer;
    }
}
