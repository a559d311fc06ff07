using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Server.Serialization;

namespace Codice.CM.Server.Serialization.Replication
{
    /// <summary>
    /// Reads the object sections of a replication package written by PackageWriter. Each section
    /// is read with the deserializer that mirrors the serializer the writer used for it. Tree nodes
    /// and ACLs have their own readers.
    /// </summary>
    public class PackageReader : BasePackageReader
    {
        public PackageReader(string fileName) : base(fileName)
        {
            mDeserializers = new Dictionary<ObjectIndex, DeserializeObject>
            {
                { ObjectIndex.Branches, mSerializator.DeserializeBranchInfo },
                { ObjectIndex.Items, mSerializator.DeserializeItemInfo },
                { ObjectIndex.Labels, mSerializator.DeserializeMarkerInfo },
                { ObjectIndex.Links, mSerializator.DeserializeLinkInfo },
                { ObjectIndex.LinkReals, mReplicator.DeserializeReplicatedLinkRealization },
                { ObjectIndex.RevisionMerges, mReplicator.DeserializeReplicatedRevisionMerge },
                { ObjectIndex.Changesets, mSerializator.DeserializeChangesetInfo },
                { ObjectIndex.MoveReals, mReplicator.DeserializeReplicatedMoveRealization },
                { ObjectIndex.Attributes, mSerializator.DeserializeAttributeInfo },
                { ObjectIndex.AttributeReals, mReplicator.DeserializeReplicatedAttributeRealization },
                { ObjectIndex.ReviewComments, mSerializator.DeserializeReviewCommentInfo },
                { ObjectIndex.Reviews, ReviewInfoSerialization.DeserializeForReplicationPackage },
                { ObjectIndex.SEIDs, mReplicator.DeserializeReplicatedSEID },
                { ObjectIndex.ReplicatedObjects, mReplicator.DeserializeReplicatedObjectInfoPusher },
            };
        }

        /// <summary>
        /// An absent section gives an empty list. Tree nodes and ACLs are not plain object
        /// sections and cannot be read here.
        /// </summary>
        public IList ReadObjects(ObjectIndex index)
        {
            DeserializeObject deserialize;
            if (!mDeserializers.TryGetValue(index, out deserialize))
                throw new ArgumentException(
                    "The package section " + index + " is not a plain object section", "index");

            uint count = ReadCount(index);

            ArrayList result = new ArrayList((int)count);

            try
            {
                for (uint i = 0; i < count; i++)
                    result.Add(deserialize(mReader));
            }
            catch (CmException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new CmException(
                    "REPLICATION_DATA_CORRUPTED", ex.Message + ". ReadObjects error: " + index);
            }

            return result;
        }

        /// <summary>
        /// Reads the tree nodes section: each revision, and for directories the child records
        /// PackageWriter.SerializeTreeNode wrote after it. Each child gets its directory revision
        /// id set. An absent section gives empty lists.
        /// </summary>
        public IList ReadTreeNodes(out IList children)
        {
            try
            {
                if (!SetStreamPosition(ObjectIndex.TreeNodes))
                {
                    children = new List<ChildItem>();
                    return new List<RevisionInfo>();
                }
            }
            catch (Exception ex)
            {
                throw new CmException(
                    "REPLICATION_DATA_CORRUPTED", ex.Message + ". ReadTreeNodes error");
            }

            return ReadRevInfosAndChildren(out children);
        }

        /// <summary>
        /// Reads the ACLs section written through SerializedServerObjectManager.SerializeACL.
        /// </summary>
        public IList ReadACLs()
        {
            uint count = ReadCount(ObjectIndex.ACLs);

            List<Acl> result = new List<Acl>((int)count);

            try
            {
                for (uint i = 0; i < count; i++)
                    result.Add(SerializedServerObjectManager.DeserializeACL(mReader));
            }
            catch (Exception ex)
            {
                throw new CmException(
                    "REPLICATION_DATA_CORRUPTED", ex.Message + ". ReadACLs error");
            }

            return result;
        }

        protected override ChildItem ReadChildItem(PlasticBinaryReader reader)
        {
            return mChildSerializer.ReadChildAsChildItem(reader);
        }

        readonly Dictionary<ObjectIndex, DeserializeObject> mDeserializers;

        readonly ChildItemSerializer mChildSerializer = new ChildItemSerializer();

        readonly SerializedObjectManager mSerializator =
            new SerializedObjectManager(null, false, false);
        readonly ReplicationObjectManager mReplicator =
            new ReplicationObjectManager();
    }
}
