/*
 * Encodes and decodes the replication-specific records of a package: replicated object entries,
 * link, move and attribute realizations, revision merges and SEIDs. Each Serialize method has a
 * Deserialize counterpart that reads the same fields in the same order, with no tags or lengths,
 * so reordering one side breaks the other. Realization records begin with the common header from
 * SerializedObjectManager, while merges and SEIDs are plain field lists. Deserializers return
 * object, so callers cast the result.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Serialization.Replication
{
    public class ReplicationObjectManager
    {
        public ReplicationObjectManager()
        {
            mSerializator = new SerializedObjectManager(null, false, false);
        }

        /// <summary>
        /// Layout: Int64 object id, GUID, bool reference flag, then the two Int64 ids.
        /// </summary>
        internal void SerializeReplicatedObjectInfoPusher(
            ReplicatedObjectInfoPusher replicObjInfo, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(replicObjInfo.ObjectId);
            SerializedObjectManager.SerializeGUID(replicObjInfo.GUID, writer);
            writer.WriteBool(replicObjInfo.bIsReference);

            // A reference ends right after the flag. In every
            // other case both ids follow as Int64.
            if (replicObjInfo.bIsReference)
                return;

            writer.WriteInt64(replicObjInfo.aclId);
            writer.WriteInt64(replicObjInfo.seidId);
        }

        /// <summary>
        /// Ids absent from the stream keep -1, so references come back with aclId and seidId at -1.
        /// bExists is always set to false here.
        /// </summary>
        internal object DeserializeReplicatedObjectInfoPusher(PlasticBinaryReader reader)
        {
            ReplicatedObjectInfoPusher replicObjInfo = new ReplicatedObjectInfoPusher();

            replicObjInfo.ObjectId = reader.ReadInt64();
            replicObjInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
            replicObjInfo.bIsReference = reader.ReadBoolean();
            replicObjInfo.aclId = -1;
            replicObjInfo.seidId = -1;
            replicObjInfo.bExists = false;

            if (replicObjInfo.bIsReference)
                return replicObjInfo;

            replicObjInfo.aclId = reader.ReadInt64();
            replicObjInfo.seidId = reader.ReadInt64();

            return replicObjInfo;
        }

        /// <summary>
        /// Header first, then destination, link and source ids, the order the deserializer reads
        /// them.
        /// </summary>
        internal void SerializeReplicatedLinkRealization(
            ReplicatedLinkRealization repLinkReal,
            PlasticBinaryWriter writer)
        {
            mSerializator.SerializeRepObjectInfo(repLinkReal, writer);
            writer.WriteInt64(repLinkReal.DstId);
            writer.WriteInt64(repLinkReal.LinkId);
            writer.WriteInt64(repLinkReal.SrcId);
        }

        internal object DeserializeReplicatedLinkRealization(PlasticBinaryReader reader)
        {
            ReplicatedLinkRealization repLinkReal = new ReplicatedLinkRealization();
            mSerializator.DeserializeRepObjectInfo(repLinkReal, reader);

            // When the header yields id -5, the method returns null at once and reads none of the
            // three ids.
            if (repLinkReal.Id == -5)
                return null;

            repLinkReal.DstId = reader.ReadInt64();
            repLinkReal.LinkId = reader.ReadInt64();
            repLinkReal.SrcId = reader.ReadInt64();

            return repLinkReal;
        }

        internal void SerializeReplicatedMoveRealization(
            ReplicatedMoveRealization repMoveReal,
            PlasticBinaryWriter writer)
        {
            mSerializator.SerializeRepObjectInfo(repMoveReal, writer);
            // Item id, source directory revision, source path, destination directory revision,
            // destination path; ids are Int64 and paths are strings.
            writer.WriteInt64(repMoveReal.ItemId);
            writer.WriteInt64(repMoveReal.SrcDirRevId);
            writer.WriteString(repMoveReal.SrcCMPath);
            writer.WriteInt64(repMoveReal.DstDirRevId);
            writer.WriteString(repMoveReal.DstCMPath);
        }

        internal object DeserializeReplicatedMoveRealization(PlasticBinaryReader reader)
        {
            ReplicatedMoveRealization repMoveReal = new ReplicatedMoveRealization();
            mSerializator.DeserializeRepObjectInfo(repMoveReal, reader);

            // Same -5 check as for link realizations; nothing past the header is read.
            if (repMoveReal.Id == -5)
                return null;

            repMoveReal.ItemId = reader.ReadInt64();
            repMoveReal.SrcDirRevId = reader.ReadInt64();
            repMoveReal.SrcCMPath = reader.ReadString();
            repMoveReal.DstDirRevId = reader.ReadInt64();
            repMoveReal.DstCMPath = reader.ReadString();

            return repMoveReal;
        }

        /// <summary>
        /// No common header: two Int64 revision ids, an Int16 merge type, then the Int64 link
        /// realization id.
        /// </summary>
        internal void SerializeReplicatedRevisionMerge(
            ReplicatedRevisionMerge revMerge,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt64(revMerge.SrcRevId);
            writer.WriteInt64(revMerge.DstRevId);
            writer.WriteInt16(revMerge.Type);
            writer.WriteInt64(revMerge.LinkRealId);
        }

        internal object DeserializeReplicatedRevisionMerge(PlasticBinaryReader reader)
        {
            ReplicatedRevisionMerge revMerge = new ReplicatedRevisionMerge();
            revMerge.SrcRevId = reader.ReadInt64();
            revMerge.DstRevId = reader.ReadInt64();
            revMerge.Type = reader.ReadInt16();
            revMerge.LinkRealId = reader.ReadInt64();

            return revMerge;
        }

        internal void SerializeReplicatedAttributeRealization(
            ReplicatedAttributeRealization repAttrReal,
            PlasticBinaryWriter writer)
        {
            mSerializator.SerializeRepObjectInfo(repAttrReal, writer);
            writer.WriteInt64(repAttrReal.AttributeId);
            writer.WriteInt64(repAttrReal.SourceObject);
            writer.WriteString(repAttrReal.Value);
        }

        internal object DeserializeReplicatedAttributeRealization(PlasticBinaryReader reader)
        {
            ReplicatedAttributeRealization repAttrReal = new ReplicatedAttributeRealization();
            mSerializator.DeserializeRepObjectInfo(repAttrReal, reader);

            // Same -5 check; attribute id, source object and value are then left unread.
            if (repAttrReal.Id == -5)
                return null;

            repAttrReal.AttributeId = reader.ReadInt64();
            repAttrReal.SourceObject = reader.ReadInt64();
            repAttrReal.Value = reader.ReadString();

            return repAttrReal;
        }

        /// <summary>
        /// Field order is group flag, data string, Int64 id, name string.
        /// </summary>
        internal void SerializeReplicatedSEID(ReplicatedSEID repSEID, PlasticBinaryWriter writer)
        {
            writer.WriteBool(repSEID.bIsGroup);
            writer.WriteString(repSEID.data);
            writer.WriteInt64(repSEID.Id);
            writer.WriteString(repSEID.name);
        }

        internal object DeserializeReplicatedSEID(PlasticBinaryReader reader)
        {
            ReplicatedSEID repSEID = new ReplicatedSEID(-1, new SEID(), "");

            // The four fields are set from the stream in the same order as they were written.
            repSEID.bIsGroup = reader.ReadBoolean();
            repSEID.data = reader.ReadString();
            repSEID.Id = reader.ReadInt64();
            repSEID.name = reader.ReadString();

            return repSEID;
        }

        /// <summary>
        /// Used only for the common realization header.
        /// </summary>
        SerializedObjectManager mSerializator;
    }
}
