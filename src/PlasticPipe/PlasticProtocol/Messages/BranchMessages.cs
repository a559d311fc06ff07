/*
 * Defines the request and response messages for branch operations such as create, delete, rename,
 * lookup, listing, head update and hiding. Each message writes a version byte through
 * MethodVersion, then its fields in a fixed order, and its Deserialize reads them back in that
 * same order. Single BranchInfo values and arrays of them go through ObjectSerialization, while
 * repository ids and GUIDs go through SerializedObjectManager. A few messages default Version to 1
 * and read it with the version-one check, and DeleteBranchMessage changes its layout depending on
 * the version.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateBranchMessage : INetworkMessage
    {
        public byte Version;
        public BranchInfo BranchInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }

    public class CreateBranchWithUtcTimeTicksMessage : INetworkMessage
    {
        public byte Version;
        public BranchInfo BranchInfo;
        /// <summary>
        /// Written after the BranchInfo, so the reader must decode the whole BranchInfo before it
        /// reaches these 8 bytes.
        /// </summary>
        public UInt64 UtcTimeTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);

            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);

            UtcTimeTicks = reader.ReadUInt64();
        }
    }

    public class CheckBranchExistsMessage : INetworkMessage
    {
        /// <summary>
        /// Starts at 1 so a message built with default values passes the version-one check that its
        /// own Deserialize applies.
        /// </summary>
        public byte Version = 1;
        public BranchInfo BranchInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }

    public class DeleteBranchMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long BranchId;
        /// <summary>
        /// Only sent on the wire when Version is 1 or higher.
        /// </summary>
        public DeleteBranchOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);

            // The options byte is version-gated: with Version 0 the payload is the repository id
            // and the 8-byte branch id only, and with Version 1 one more byte follows.
            if (Version >= 1)
                writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Accepts either version, so the next reads must branch on Version to match the
            // sender's layout.
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            // A Version 0 sender wrote no options byte, so the field is set to the zero value
            // instead of reading one more byte that belongs to nothing.
            Options = (DeleteBranchOptions)(Version < 1 ? 0 : reader.ReadByte());
        }
    }

    public class RenameBranchMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long BranchId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }

    public class GetBranchInfoByGuidMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public Guid GUID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(GUID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            GUID = SerializedObjectManager.DeserializeGUID(reader);
        }
    }

    public class GetBranchInfoByIdMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }

    public class GetBranchInfosMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1 so a new instance matches the version-one check in Deserialize.
        /// </summary>
        public byte Version = 1;
        public RepId RepId;
        public List<long> BranchIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // Null and empty lists are both written as a zero count with no ids after it, so the
            // receiver cannot tell them apart.
            if (BranchIds == null || BranchIds.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(BranchIds.Count);
            for (int i = 0; i < BranchIds.Count; i++)
                writer.WriteInt64(BranchIds[i]);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int branchIdsCount = reader.ReadInt32();
            // The reader always builds a list, so a null BranchIds on the sending side arrives as
            // an empty list.
            BranchIds = new List<long>();
            for (int i = 0; i < branchIdsCount; i++)
                BranchIds.Add(reader.ReadInt64());
        }
    }

    public class GetBranchInfoByNameMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string BranchName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(BranchName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchName = reader.ReadString();
        }
    }

    public class GetBranchListMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    public class GetBranchHistoryMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1 to match the version-one check used when reading this message.
        /// </summary>
        public byte Version = 1;
        public RepId RepId;
        public long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }

    public class GetMainBranchMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    public class UpdateBranchHeadMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long BranchId;
        public long ChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            ChangesetId = reader.ReadInt64();
        }
    }

    public class IsBranchEmptyMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }

    public class HideBranchesMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public List<long> BranchIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // A null list is written as count 0 so the reader still finds a count where it expects
            // one.
            writer.WriteInt32(BranchIds == null ? 0 : BranchIds.Count);

            // Stops after the count when there is nothing to send, leaving the stream aligned for
            // whatever comes next.
            if (BranchIds == null || BranchIds.Count == 0)
                return;

            foreach (long changesetId in BranchIds)
                writer.WriteInt64(changesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int branchIdCount = reader.ReadInt32();
            // Always creates a list, so a null list on the sender arrives as an empty one.
            BranchIds = new List<long>();
            for (int i = 0; i < branchIdCount; i++)
                BranchIds.Add(reader.ReadInt64());
        }
    }

    public class UnhideBranchesMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public List<long> BranchIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Same layout as HideBranchesMessage: a count, zero when the list is null, then one
            // Int64 per id.
            writer.WriteInt32(BranchIds == null ? 0 : BranchIds.Count);

            if (BranchIds == null || BranchIds.Count == 0)
                return;

            foreach (long changesetId in BranchIds)
                writer.WriteInt64(changesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int branchIdCount = reader.ReadInt32();
            // A received message always has a non-null list, even when the sender had none.
            BranchIds = new List<long>();
            for (int i = 0; i < branchIdCount; i++)
                BranchIds.Add(reader.ReadInt64());
        }
    }

    public class BranchInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public BranchInfo BranchInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }

    public class BranchInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        /// <summary>
        /// Must be non-null before Serialize, since ToArray is called on it directly.
        /// </summary>
        public List<BranchInfo> BranchInfoList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Converted to an array because the shared branch-array serializer takes arrays; the
            // array-based response below calls it with the same arguments.
            ObjectSerialization.SerializeBranchInfoArray(BranchInfoList.ToArray(), writer, false);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Wraps the decoded array in a list to match the type of this field.
            BranchInfoList = new List<BranchInfo>(
                ObjectSerialization.DeserializeBranchInfoArray(reader));
        }
    }

    public class BranchInfoArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public BranchInfo[] BranchInfoArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeBranchInfoArray(BranchInfoArray, writer, false);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchInfoArray = ObjectSerialization.DeserializeBranchInfoArray(reader);
        }
    }
}
