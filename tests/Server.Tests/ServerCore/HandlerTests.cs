using System;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Utils;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.ServerCore
{
    // The server core's jobs, each reached through the started server's network layer.
    [Collection("Server")]
    public class HandlerTests
    {
        public HandlerTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public void RepositoryIsRenamedAndDeleted()
        {
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            RepositoryInfo rep = repositories.CreateRepository(NewName(), RepositoryType.VCS);
            string newName = NewName();

            repositories.RenameRepository(rep.Id, newName);
            Assert.Equal(rep.GUID, repositories.GetRepositoryInfo(newName).GUID);

            repositories.DeleteRepository(rep.Id);
            Assert.DoesNotContain(newName, repositories.GetRepositoryList(RepositoryType.VCS).Select(r => r.Name));
        }

        [Fact]
        public void NewRepositoryHasAMainBranchAndAnEmptyChangeset()
        {
            RepositoryInfo rep = NewRepository();

            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id);
            ChangesetInfo last = mServer.Remote<IItemHandler>().GetLastChangesetOnBranch(rep.Id, main.Id);

            Assert.Equal("/main", main.Name);
            Assert.Equal(0, last.ChangesetId);
        }

        [Fact]
        public void BranchIsCreatedUnderMainAndListed()
        {
            RepositoryInfo rep = NewRepository();
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            BranchInfo main = branches.GetMainBranch(rep.Id);

            BranchInfo child = branches.CreateBranch(new BranchInfo("task1") { RepId = rep.Id, ParentBranch = main.Id });

            Assert.Contains("/main/task1", branches.GetBranchList(rep.Id).Select(b => b.Name));
            Assert.Equal(child.Id, branches.GetBranchInfoByName(rep.Id, "/main/task1").Id);
        }

        [Fact]
        public void LabelIsCreatedOnAChangesetAndFoundByName()
        {
            RepositoryInfo rep = NewRepository();
            IMarkerHandler markers = mServer.Remote<IMarkerHandler>();

            markers.CreateMarker(rep.Id, new MarkerInfo { RepId = rep.Id, Name = "BL001", Changeset = 0 });

            Assert.Equal(0, markers.GetMarkerInfoByName(rep.Id, "BL001").Changeset);
        }

        [Fact]
        public void AttributeIsSetOnABranchAndRead()
        {
            RepositoryInfo rep = NewRepository();
            IAttributeHandler attributes = mServer.Remote<IAttributeHandler>();
            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id);

            AttributeInfo status = attributes.CreateAttribute(rep.Id, new AttributeInfo { RepId = rep.Id, Name = "status" });
            attributes.AddAttributesToObjects(rep.Id, status.Id, new[] { main.Id }, new[] { "open" });

            Assert.Contains("open", attributes.GetValuesForAttribute(rep.Id, "status").Cast<object>().Select(v => v.ToString()));
        }

        [Fact]
        public void CheckinAddsAFileInANewChangesetOnTheBranch()
        {
            RepositoryInfo rep = NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;

            long csetId = CheckIn(rep, mainId, 0, "a.txt", "hello\n");

            IItemHandler items = mServer.Remote<IItemHandler>();
            Assert.Equal(csetId, items.GetLastChangesetOnBranch(rep.Id, mainId).ChangesetId);
            TreeNode tree = items.GetChangesetTree(rep.Id, csetId, "/", TreeOptions.Recursive);
            Assert.NotNull(tree.GetChildByName("a.txt", StringComparison.Ordinal));
        }

        // A checkin as a client makes it: the file's data stored under a new revision id, then
        // the changed tree (the root with the added or checked-out file) checked in over its parent.
        long CheckIn(RepositoryInfo rep, long branchId, long parentCset, string name, string content)
        {
            IItemHandler items = mServer.Remote<IItemHandler>();
            byte[] data = System.Text.Encoding.UTF8.GetBytes(content);
            long revId = Convert.ToInt64(items.GetNewRepositoryIds(rep.Id, 1)[0]);
            items.SetObjectData(rep.Id, revId, new ObjectDataInfo { Data = data, bLastSegment = true }, 0);

            TreeNode parent = items.GetChangesetTree(rep.Id, parentCset, "/", TreeOptions.Recursive);
            TreeNode existing = parent.GetChildByName(name, StringComparison.Ordinal);

            ChangedNode file = new ChangedNode(name, existing?.RevInfo,
                existing == null ? TreeNodeStatus.Added : TreeNodeStatus.Normal);
            file.CheckedOut = existing != null;
            file.CheckinData = new CheckinItemData
            {
                Type = EnumRevisionType.enTextFile,
                Size = data.Length,
                NewId = revId,
                Hash = new HashInfo(HashAlgorithmType.Md5, CryptoServices.ComputeHash(HashAlgorithmType.Md5, data))
            };

            ChangedNode root = new ChangedNode(parent.Name, parent.RevInfo, TreeNodeStatus.Normal);
            root.CheckinData = new CheckinItemData { Type = EnumRevisionType.enDirectory, Hash = parent.RevInfo.Hash };
            root.AddChildWithoutChecks(file);

            return items.CheckIn(rep.Id, branchId, root,
                new CheckinSource { comment = "add " + name, parentCset = parentCset },
                CheckinOptions.None).CreatedChangesetId;
        }

        RepositoryInfo NewRepository()
        {
            return mServer.Remote<IRepositoryHandler>().CreateRepository(NewName(), RepositoryType.VCS);
        }

        static string NewName()
        {
            return "core" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        readonly StartedServer mServer;
    }
}
