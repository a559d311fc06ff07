/*
 * Exercises the shared server's repository, branch, label, attribute, checkin, diff, merge and
 * permission operations through the remote handlers that mServer.Remote returns. Each test makes
 * its own repository with a random name, so tests on the same server do not see each other's data.
 * CheckIn plays a client checkin: it stores a file's data under a new id, then checks in the root
 * holding that file over a given parent changeset and returns the new changeset id, which later
 * calls take as their parent. ReadAuditLog polls the audit log until an expected line shows up.
 */
using System;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.ServerCore
{
    // The server core's jobs, each reached through the started server's network layer.
    [Collection("Server")]
    public class HandlerTests
    {
        /// <summary>
        /// With no IClassFixture on the class, xUnit supplies this StartedServer from the Server
        /// collection's fixture, shared with the other classes in that collection.
        /// </summary>
        public HandlerTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public void RepositoryIsRenamedAndDeletedAndTheDeletionAudited()
        {
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            RepositoryInfo rep = repositories.CreateRepository(NewName(), RepositoryType.VCS);
            string newName = NewName();

            // The GUID staying the same shows a rename and not a new repository.
            repositories.RenameRepository(rep.Id, newName);
            Assert.Equal(rep.GUID, repositories.GetRepositoryInfo(newName).GUID);

            // An empty name is refused with the same message whether it comes from a rename or
            // from a create.
            CmException refused = Assert.Throws<CmException>(() => repositories.RenameRepository(rep.Id, string.Empty));
            Assert.Equal(Assert.Throws<CmException>(() => repositories.CreateRepository(string.Empty, RepositoryType.VCS)).Message, refused.Message);
            Assert.Contains(newName, repositories.GetRepositoryList(RepositoryType.VCS).Select(r => r.Name));

            repositories.DeleteRepository(rep.Id);
            Assert.DoesNotContain(newName, repositories.GetRepositoryList(RepositoryType.VCS).Select(r => r.Name));
            // The audit line is written asynchronously, so ReadAuditLog waits for it.
            Assert.Contains("Repository deleted: " + newName, ReadAuditLog("Repository deleted: " + newName));
        }

        [Fact]
        public void NewRepositoryHasAMainBranchAndAnEmptyChangeset()
        {
            RepositoryInfo rep = NewRepository();

            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id);
            ChangesetInfo last = mServer.Remote<IItemHandler>().GetLastChangesetOnBranch(rep.Id, main.Id);

            Assert.Equal("/main", main.Name);
            // A new repository starts with changeset 0 on /main, which other tests use as the
            // first parent.
            Assert.Equal(0, last.ChangesetId);
        }

        [Fact]
        public void BranchIsCreatedUnderMainAndListed()
        {
            RepositoryInfo rep = NewRepository();
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            BranchInfo main = branches.GetMainBranch(rep.Id);

            // A branch named task1 under main gets the full name /main/task1.
            BranchInfo child = branches.CreateBranch(new BranchInfo("task1") { RepId = rep.Id, ParentBranch = main.Id });

            Assert.Contains("/main/task1", branches.GetBranchList(rep.Id).Select(b => b.Name));
            Assert.Equal(child.Id, branches.GetBranchInfoByName(rep.Id, "/main/task1").Id);
        }

        [Fact]
        public void LabelIsCreatedOnAChangesetAndFoundByName()
        {
            RepositoryInfo rep = NewRepository();
            IMarkerHandler markers = mServer.Remote<IMarkerHandler>();

            // Changeset 0 exists in every new repository, so a label can go on it without a
            // checkin.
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

            // Values come back as objects and are compared through ToString.
            Assert.Contains("open", attributes.GetValuesForAttribute(rep.Id, "status").Cast<object>().Select(v => v.ToString()));
        }

        [Fact]
        public void CheckinAddsAFileInANewChangesetOnTheBranch()
        {
            RepositoryInfo rep = NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;

            // Parent 0 is the empty changeset every new repository has.
            long csetId = CheckIn(rep, mainId, 0, "a.txt", "hello\n");

            IItemHandler items = mServer.Remote<IItemHandler>();
            Assert.Equal(csetId, items.GetLastChangesetOnBranch(rep.Id, mainId).ChangesetId);
            TreeNode tree = items.GetChangesetTree(rep.Id, csetId, "/", TreeOptions.Recursive);
            Assert.NotNull(tree.GetChildByName("a.txt", StringComparison.Ordinal));
        }

        [Fact]
        public void DiffAnnotateAndHistoryShowTheCheckedInChanges()
        {
            RepositoryInfo rep = NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;
            long cs1 = CheckIn(rep, mainId, 0, "a.txt", "one\n");
            // The second checkin finds a.txt in cs1, so it sends a checked-out change rather than
            // an add.
            long cs2 = CheckIn(rep, mainId, cs1, "a.txt", "one\ntwo\n");
            IItemHandler items = mServer.Remote<IItemHandler>();

            DiffResult diff = items.Diff(rep.Id, cs1, cs2, DiffModifiers.None);
            // a.txt's revision at cs2 is what annotate and history are asked about.
            RevisionInfo rev = items.GetChangesetTree(rep.Id, cs2, "/", TreeOptions.Recursive)
                .GetChildByName("a.txt", StringComparison.Ordinal).RevInfo;
            AnnotateNode annotate = items.GetAnnotate(rev);
            HistoryBase[] history = items.GetRevisionHistory(rep.Id, rev.ItemId);

            Assert.Equal("/a.txt", Assert.Single(diff.Diffs).Path);
            Assert.Equal(rev.Id, annotate.RevInfo.Id);
            // History lists a.txt's revisions from cs1 and cs2, in that order.
            Assert.Equal(new[] { cs1, cs2 }, history.OfType<HistoryRevision>().Select(h => h.ChangeSet).ToArray());
        }

        [Fact]
        public void MergeToBringsABranchChangeIntoMain()
        {
            RepositoryInfo rep = NewRepository();
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            long mainId = branches.GetMainBranch(rep.Id).Id;
            long cs1 = CheckIn(rep, mainId, 0, "a.txt", "one\n");
            BranchInfo task = branches.CreateBranch(new BranchInfo("task") { RepId = rep.Id, ParentBranch = mainId });
            // The task branch starts from cs1, main's head at that point.
            long taskCset = CheckIn(rep, task.Id, cs1, "b.txt", "two\n");

            // MergeTo merges on the server without a workspace. Its created changeset is on main.
            MergeToResult result = mServer.Remote<IItemHandler>().MergeTo(
                new MergeSource { repInfo = rep, srcCsetId = taskCset, dstCsetId = cs1, dstBrId = mainId }, "merge task", Guid.Empty);

            TreeNode tree = mServer.Remote<IItemHandler>().GetChangesetTree(
                rep.Id, result.CreatedChangesetId, "/", TreeOptions.Recursive);
            Assert.NotNull(tree.GetChildByName("b.txt", StringComparison.Ordinal));
        }

        [Fact]
        public void MergeOfTheSameFileChangedOnBothBranchesReportsAConflict()
        {
            RepositoryInfo rep = NewRepository();
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            long mainId = branches.GetMainBranch(rep.Id).Id;
            long cs1 = CheckIn(rep, mainId, 0, "a.txt", "one\n");
            BranchInfo task = branches.CreateBranch(new BranchInfo("task") { RepId = rep.Id, ParentBranch = mainId });
            long taskCset = CheckIn(rep, task.Id, cs1, "a.txt", "task\n");
            // Both branches change a.txt from cs1, so cs1 is the common ancestor.
            long cs2 = CheckIn(rep, mainId, cs1, "a.txt", "main\n");

            MergeResult result = mServer.Remote<IItemHandler>().CalculateMerge(
                new MergeSource { repInfo = rep, srcCsetId = taskCset, dstCsetId = cs2, dstBrId = mainId });

            Assert.Equal(new[] { cs1 }, result.AncestorCsetIds);
            // The one file changed on both sides gives exactly one file conflict.
            Assert.Equal(1, result.ResultConflicts.FileConflicts.Count);
        }

        [Fact]
        public void AMergeRuleWithNoDestinationBranchesLeavesTheMergeAllowed()
        {
            RepositoryInfo rep = NewRepository();
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            long mainId = branches.GetMainBranch(rep.Id).Id;
            long cs1 = CheckIn(rep, mainId, 0, "a.txt", "one\n");
            BranchInfo task = branches.CreateBranch(new BranchInfo("task") { RepId = rep.Id, ParentBranch = mainId });
            long taskCset = CheckIn(rep, task.Id, cs1, "b.txt", "two\n");

            // A rule saved with no "to" branches, as the web admin stores an empty matching.
            string rulesFile = Path.Combine(AppContext.BaseDirectory, "mergerules.conf");
            // The rule has a from matching but no to branches.
            File.WriteAllText(rulesFile,
                "[{\"enabled\":true,\"repositories\":\"*\",\"rule\":\"restrict_merges_to_branch\",\"from\":{\"branchNames\":[\"main\"]}}]");
            try
            {
                MergeResult result = mServer.Remote<IItemHandler>().CalculateMerge(
                    new MergeSource { repInfo = rep, srcCsetId = taskCset, dstCsetId = cs1, dstBrId = mainId });

                Assert.Empty(result.ResultConflicts.FileConflicts);
            }
            finally
            {
                // The file is deleted even when the test fails, so later merges on the shared
                // server do not see the rule.
                File.Delete(rulesFile);
            }
        }

        [Fact]
        public void CheckinOverAParentThatIsNoLongerTheHeadIsRefused()
        {
            RepositoryInfo rep = NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;
            long cs1 = CheckIn(rep, mainId, 0, "a.txt", "one\n");
            // After this checkin cs1 is no longer main's head.
            CheckIn(rep, mainId, cs1, "a.txt", "two\n");

            // A checkin over a stale parent is refused with merge-needed and creates no changeset.
            Assert.Throws<CmMergeNeededException>(() => CheckIn(rep, mainId, cs1, "a.txt", "three\n"));
        }

        [Fact]
        public void AUserTheServerDoesNotKnowCannotDeleteARepository()
        {
            RepositoryInfo rep = NewRepository();
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            // Credentials on the call context now name someoneelse in NameWorkingMode.
            CmCallContext.Current.SetCredentials(new Credentials(
                new SEID("someoneelse", false), SEIDWorkingMode.NameWorkingMode));

            Assert.Throws<CmUserUnknownException>(() => repositories.DeleteRepository(rep.Id));
            // The repository is still there after the refused delete.
            Assert.Equal(rep.GUID, mServer.Remote<IRepositoryHandler>().GetRepositoryInfo(rep.Name).GUID);
        }

        [Fact]
        public void CheckinIsRefusedToAUserDeniedTheCheckinPermissionOnTheRepository()
        {
            RepositoryInfo rep = NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;

            // ci is denied to the test process's own user, which the other tests act as.
            mServer.Remote<ISecurityHandler>().SetPermissions(rep, new SEID(Environment.UserName, false),
                Permissions.NO_PERMISSIONS, Permissions.ci, Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS);

            Assert.Throws<CmSecurityAclException>(() => CheckIn(rep, mainId, 0, "a.txt", "a"));
            // main stays at changeset 0, so nothing was checked in.
            Assert.Equal(0, mServer.Remote<IItemHandler>().GetLastChangesetOnBranch(rep.Id, mainId).ChangesetId);
        }

        // A checkin as a client makes it: the file's data stored under a new revision id, then
        // the changed tree (the root with the added or checked-out file) checked in over its parent.
        internal long CheckIn(RepositoryInfo rep, long branchId, long parentCset, string name, string content)
        {
            IItemHandler items = mServer.Remote<IItemHandler>();
            byte[] data = System.Text.Encoding.UTF8.GetBytes(content);
            // One new id is reserved for the file's revision data.
            long revId = Convert.ToInt64(items.GetNewRepositoryIds(rep.Id, 1)[0]);
            // All the content goes as one segment at offset 0, marked as the last.
            items.SetObjectData(rep.Id, revId, new ObjectDataInfo { Data = data, bLastSegment = true }, 0);

            TreeNode parent = items.GetChangesetTree(rep.Id, parentCset, "/", TreeOptions.Recursive);
            TreeNode existing = parent.GetChildByName(name, StringComparison.Ordinal);

            // An existing file keeps its revision and is sent as a checkout. A missing one is sent
            // as an add with no revision.
            ChangedNode file = new ChangedNode(name, existing?.RevInfo,
                existing == null ? TreeNodeStatus.Added : TreeNodeStatus.Normal);
            file.CheckedOut = existing != null;
            // The size and MD5 hash are worked out from the same UTF-8 bytes that were stored.
            file.CheckinData = new CheckinItemData
            {
                Type = EnumRevisionType.enTextFile,
                Size = data.Length,
                NewId = revId,
                Hash = new HashInfo(HashAlgorithmType.Md5, CryptoServices.ComputeHash(HashAlgorithmType.Md5, data))
            };

            // The root reuses the parent tree's name, revision and hash, since only its child
            // changes.
            ChangedNode root = new ChangedNode(parent.Name, parent.RevInfo, TreeNodeStatus.Normal);
            root.CheckinData = new CheckinItemData { Type = EnumRevisionType.enDirectory, Hash = parent.RevInfo.Hash };
            root.AddChildWithoutChecks(file);

            // Refusals such as merge-needed or ACL errors surface as exceptions from this call.
            return items.CheckIn(rep.Id, branchId, root,
                new CheckinSource { comment = "add " + name, parentCset = parentCset },
                CheckinOptions.None).CreatedChangesetId;
        }

        // The audit log is written by its own appender, in the server's folder: waits for the line.
        static string ReadAuditLog(string line)
        {
            // audit.log sits in the server's folder, the test's base directory.
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "audit.log");
            string text = string.Empty;
            // Up to 50 reads, 100 ms apart, which is about five seconds. The text is returned even
            // if the line never appears, and the caller's Assert.Contains then fails.
            for (int i = 0; i < 50 && !text.Contains(line); i++, System.Threading.Thread.Sleep(100))
            {
                // ReadWrite sharing lets the file be read while the appender still holds it open
                // for writing.
                using (var reader = new System.IO.StreamReader(new System.IO.FileStream(
                    path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                    text = reader.ReadToEnd();
            }
            return text;
        }

        internal RepositoryInfo NewRepository()
        {
            // A VCS repository with a fresh name, so each test gets an empty repository of its
            // own.
            return mServer.Remote<IRepositoryHandler>().CreateRepository(NewName(), RepositoryType.VCS);
        }

        static string NewName()
        {
            // For example core3f2a9c1b: core plus the first eight hex digits of a new GUID.
            return "core" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The shared server, whose Remote provides each handler.
        /// </summary>
        readonly StartedServer mServer;
    }
}
