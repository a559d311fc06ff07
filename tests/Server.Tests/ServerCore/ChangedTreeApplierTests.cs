/*
 * Applies a changed tree to a base tree holding a single file. The only change is new file
 * protection data on that file, whose status is Normal. The test checks that the protection value
 * reaches the resulting tree.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;
using Xunit;

namespace Server.Tests.ServerCore
{
    public class ChangedTreeApplierTests
    {
        [Fact]
        public void AProtectionChangeOfAFileThatIsNotCheckedOutReachesTheTree()
        {
            RevisionInfo rootRev = new RevisionInfo { Id = 1, ItemId = 1, Type = EnumRevisionType.enDirectory };
            RevisionInfo fileRev = new RevisionInfo { Id = 2, ItemId = 2, Type = EnumRevisionType.enTextFile };

            TreeNode tree = new TreeNode(string.Empty, rootRev);
            tree.AddChild(new TreeNode("run.sh", fileRev, 0));

            ChangedNode changes = new ChangedNode(string.Empty, rootRev, TreeNodeStatus.Normal);
            ChangedNode file = new ChangedNode("run.sh", fileRev, TreeNodeStatus.Normal);
            // With status Normal the file is not checked out; only CheckinData carries the change.
            file.CheckinData = new CheckinItemData { ItemFSProtection = 1 };
            changes.AddChild(file);

            TreeNode result = ApplyLocalChangesToTree.ApplyChanges(tree, changes, false);

            Assert.Equal(1, result.GetChildByItemId(2L).ItemFSProtection);
        }
    }
}
