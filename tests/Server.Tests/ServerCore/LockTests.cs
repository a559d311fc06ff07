/*
 * Tests file locking through the started server's lock and item handlers and, separately, lock
 * rule storage in a private folder. Lock checks in a.bin with HandlerTests, adds a *.bin rule and
 * locks the file from a named workspace; the tests then list, release or contest that lock. The
 * constructor saves lock.conf. Dispose releases every lock still held on the server and restores
 * or deletes lock.conf, so the next test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Lock;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.ServerCore
{
    // Lock rules (lock.conf) and locks (smartlocks/) live in the server's configuration folder,
    // the test bin folder: each test releases its locks and puts lock.conf back.
    [Collection("Server")]
    public class LockTests : IDisposable
    {
        public LockTests(StartedServer server)
        {
            mServer = server;
            // HandlerTests is reused for its repository and check-in helpers on the same server.
            mHandlers = new HandlerTests(server);
            // null records that lock.conf did not exist, so Dispose deletes any lock.conf a test
            // created.
            mLockConf = File.Exists(LockConfPath) ? File.ReadAllText(LockConfPath) : null;
        }

        public void Dispose()
        {
            ILockHandler locks = mServer.Remote<ILockHandler>();
            // ListAllLocks covers every repository, so locks left behind by a failed test are
            // released too.
            List<LockInfo> held = locks.ListAllLocks(ListLockOptions.OnlyLocked);
            if (held.Count > 0)
                locks.UnLock(held.Select(l => new LockItem(l.ItemGuid, l.CmPath)).ToArray());

            if (mLockConf == null)
                File.Delete(LockConfPath);
            else
                File.WriteAllText(LockConfPath, mLockConf);
        }

        [Fact]
        public void FileIsLockedListedAndReleased()
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;

            Lock(rep, mainId, "wk");

            ILockHandler locks = mServer.Remote<ILockHandler>();
            // Single asserts exactly one lock on main, at the path Lock used.
            LockInfo held = Assert.Single(locks.ListLocks(rep.Id, mainId, ListLockOptions.OnlyLocked));
            Assert.Equal("/a.bin", held.CmPath);

            locks.UnLock(new[] { new LockItem(held.ItemGuid, held.CmPath) });
            Assert.Empty(locks.ListLocks(rep.Id, mainId, ListLockOptions.OnlyLocked));
        }

        [Fact]
        public void FileLockedFromOneWorkspaceCannotBeLockedFromAnother()
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;
            RevisionInfo rev = Lock(rep, mainId, "wk1");

            // The file is already locked from wk1, so locking the same revision from wk2 is
            // refused with CmException.
            Assert.Throws<CmException>(() => mServer.Remote<IItemHandler>().LockItems(rep.Id, new LockRepSource
            {
                BranchId = mainId, WorkspaceName = "wk2", LockItems = new[] { new LockRepItem(rev, "/a.bin") }
            }));
        }

        // SetAllRules reads the branch lists under the organization's lock, so the lists that a
        // SetRules saved while SetAllRules waited for the lock are kept.
        [Fact]
        public void SetAllRulesKeepsTheBranchListsSavedWhileItWaitedForTheLock()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lockrules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Storage in a temporary folder with its own lock object, so the test can take the
                // lock directly.
                ILockPerOrganization storeLock = LockPerOrganization.BuildForSingleInstance();
                LockRuleStorage storage = new LockRuleStorage(dir, storeLock);
                storage.SetRules(0, "repo", "*.bin");

                // The test thread holds the organization lock, so SetAllRules blocks on it in the
                // new thread.
                storeLock.Acquire(0);
                Thread setAll = new Thread(() => storage.SetAllRules(
                    0, new Dictionary<string, string> { { "repo", "*.png" } }));
                setAll.Start();
                // Polls until the thread is waiting, so the SetRules below runs while SetAllRules
                // is blocked.
                while ((setAll.ThreadState & ThreadState.WaitSleepJoin) == 0)
                    Thread.Sleep(10);

                // Runs on the thread that holds the lock and saves an empty first list and /main
                // as the destination branches.
                storage.SetRules(0, "repo", "*.bin", new List<string>(), new List<string> { "/main" });
                storeLock.Release(0);
                setAll.Join();

                // SetAllRules replaced the rules with *.png but kept the /main list saved while it
                // waited.
                LockRulesFile.Entry entry = storage.GetRepositoryLockRulesEntry(0, "repo", null);
                Assert.Equal("*.png", entry.Rules.Trim());
                Assert.Equal(new[] { "/main" }, entry.DestinationBranches);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // a.bin checked in on the branch under a lock rule for *.bin, then locked from the workspace.
        RevisionInfo Lock(RepositoryInfo rep, long branchId, string workspace)
        {
            IItemHandler items = mServer.Remote<IItemHandler>();
            long cs1 = mHandlers.CheckIn(rep, branchId, 0, "a.bin", "a");
            // LockRepItem needs the revision of a.bin in the new changeset, read from that
            // changeset's tree.
            RevisionInfo rev = items.GetChangesetTree(rep.Id, cs1, "/", TreeOptions.Recursive)
                .GetChildByName("a.bin", StringComparison.Ordinal).RevInfo;

            // The *.bin rule is added after the check-in and before LockItems.
            items.AddLockRule(rep.Id, "*.bin", false);
            items.LockItems(rep.Id, new LockRepSource
            {
                BranchId = branchId, WorkspaceName = workspace, LockItems = new[] { new LockRepItem(rev, "/a.bin") }
            });
            return rev;
        }

        /// <summary>
        /// AppContext.BaseDirectory is the test bin folder, so this is the lock.conf the server
        /// uses.
        /// </summary>
        static readonly string LockConfPath = Path.Combine(AppContext.BaseDirectory, "lock.conf");

        readonly string mLockConf;
        readonly StartedServer mServer;
        readonly HandlerTests mHandlers;
    }
}
