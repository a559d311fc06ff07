using System;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.ServerCore
{
    [Collection("Server")]
    public class LockTests
    {
        public LockTests(StartedServer server)
        {
            mServer = server;
            mHandlers = new HandlerTests(server);
        }

        [Fact]
        public void FileIsLockedListedAndReleased()
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;
            long cs1 = mHandlers.CheckIn(rep, mainId, 0, "a.bin", "a");
            RevisionInfo rev = mServer.Remote<IItemHandler>().GetChangesetTree(rep.Id, cs1, "/", TreeOptions.Recursive)
                .GetChildByName("a.bin", StringComparison.Ordinal).RevInfo;

            mServer.Remote<IItemHandler>().AddLockRule(rep.Id, "*.bin", false);
            mServer.Remote<IItemHandler>().LockItems(rep.Id, new LockRepSource
            {
                BranchId = mainId, WorkspaceName = "wk",
                LockItems = new[] { new LockRepItem(rev, "/a.bin") }
            });

            ILockHandler locks = mServer.Remote<ILockHandler>();
            LockInfo held = Assert.Single(locks.ListLocks(rep.Id, mainId, ListLockOptions.OnlyLocked));
            Assert.Equal("/a.bin", held.CmPath);

            locks.UnLock(new[] { new LockItem(held.ItemGuid, held.CmPath) });
            Assert.Empty(locks.ListLocks(rep.Id, mainId, ListLockOptions.OnlyLocked));
        }

        readonly StartedServer mServer;
        readonly HandlerTests mHandlers;
    }
}
