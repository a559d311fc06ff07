/*
 * Writes a replication package holding a two-node tree, one ACL and one replicated object, then
 * reads it back with PackageReader and checks that each part survives. Sections are written in
 * order, tree nodes, ACLs, then replicated objects, and Close runs before GetFile hands the
 * finished file to the reader. BuildRevision fills the revisions the tree nodes carry.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Server;
using Codice.CM.Server.Serialization.Replication;
using Codice.Utils;
using Xunit;

namespace Server.Tests.Core
{
    public class ReplicationPackageTests
    {
        [Fact]
        public void PackageReaderReadsTheTreesAclsAndObjectsPackageWriterWrote()
        {
            // The source info travels in the package and comes back through GetSource.
            ReplicationOperationInfo replInfo = new ReplicationOperationInfo();
            replInfo.Source = new ReplicationSourceInfo();
            replInfo.Source.Server = "localhost:8087";
            replInfo.Source.RepositoryName = "src";
            replInfo.Source.GUID = Guid.NewGuid();

            PackageWriter writer = new PackageWriter(
                Guid.NewGuid(), replInfo, PackageConst.MAX_SUPPORTED_VERSION);

            TreeNode root = new TreeNode("", BuildRevision(10, EnumRevisionType.enDirectory));
            root.AddChild(new TreeNode("a.txt", BuildRevision(11, EnumRevisionType.enTextFile)));

            // The tree node section opens with its index entry, and the count of 2 written after
            // the nodes must equal the nodes serialized since PushCountOffset.
            writer.WriteIndexEntry(ObjectIndex.TreeNodes);
            writer.PushCountOffset();
            writer.SerializeTreeNode(root);
            writer.SerializeTreeNode(root.GetChild(0));
            writer.WriteCount(2);

            Acl acl = new Acl();
            acl.AclId = 7;
            acl.CreatorObject = new SOTReplicatedRepObject(10);
            AclEntry entry = new AclEntry();
            entry.Seid = new SEID("3", false);
            acl.Entries = new AclEntry[] { entry };
            AclInheritanceEntry parent = new AclInheritanceEntry();
            parent.AclId = 2;
            acl.Inheritance = new AclInheritanceEntry[] { parent };
            writer.SerializeACLs(new List<Acl> { acl });

            ReplicatedObjectInfoPusher replObj = new ReplicatedObjectInfoPusher();
            replObj.ObjectId = 10;
            replObj.GUID = Guid.NewGuid();
            replObj.aclId = 7;
            writer.SerializeReplicatedObjects(new List<ReplicatedObjectInfoPusher> { replObj });

            writer.Close();

            PackageReader reader = new PackageReader(writer.GetFile());
            try
            {
                Assert.Equal("src", reader.GetSource().Source.RepositoryName);

                IList children;
                // Each node comes back as its revision, root first, and the parent-child link
                // comes back separately as a child item naming the file under the directory's
                // revision.
                IList revisions = reader.ReadTreeNodes(out children);
                Assert.Equal(2, revisions.Count);
                Assert.Equal(10, ((RevisionInfo)revisions[0]).Id);
                Assert.Equal(11, ((RevisionInfo)revisions[1]).Id);

                ChildItem child = Assert.IsType<ChildItem>(Assert.Single(children));
                Assert.Equal("a.txt", child.Name);
                Assert.Equal(10, child.DirectoryRevisionId);
                Assert.Equal(11, child.FileRevisionId);

                Acl readAcl = Assert.IsType<Acl>(Assert.Single(reader.ReadACLs()));
                Assert.Equal(7, readAcl.AclId);
                // The creator object keeps its concrete type through the round trip.
                Assert.Equal(10, Assert.IsType<SOTReplicatedRepObject>(readAcl.CreatorObject).ObjId);
                Assert.Equal("3", Assert.Single(readAcl.Entries).Seid.Data);
                Assert.Equal(2, Assert.Single(readAcl.Inheritance).AclId);

                ReplicatedObjectInfoPusher readObj = Assert.IsType<ReplicatedObjectInfoPusher>(
                    Assert.Single(reader.ReadObjects(ObjectIndex.ReplicatedObjects)));
                Assert.Equal(replObj.GUID, readObj.GUID);
                Assert.Equal(7, readObj.aclId);

                // A section that was never written reads back as empty.
                Assert.Empty(reader.ReadObjects(ObjectIndex.Branches));
            }
            finally
            {
                // The package is disposed even when an assert fails.
                reader.DisposePackage();
            }
        }

        static RevisionInfo BuildRevision(long id, EnumRevisionType type)
        {
            RevisionInfo result = new RevisionInfo();
            result.Id = id;
            result.Type = type;
            // The 16 bytes match the MD5 length the algorithm type names.
            result.Hash = new HashInfo(HashAlgorithmType.Md5, new byte[16]);
            // Item ids are kept apart from revision ids: 110 and 111 here.
            result.ItemId = id + 100;
            result.Changeset = 1;
            result.UtcTimeStamp = DateTime.UtcNow;
            return result;
        }
    }
}
