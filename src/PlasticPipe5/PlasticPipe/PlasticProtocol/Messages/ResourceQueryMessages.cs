/*
 * Request messages for repository queries, revisions and check-ins. Every class writes a version
 * byte through MethodVersion, then its own fields. Most send a single repository id next;
 * ExecuteSimpleQueriesMessage sends a repository-id array instead. Deserialize reads the same
 * fields in the same order, so adding or reordering a field means changing both methods together.
 * Queries, rev specs, check-in sources and object info are handed to shared serialization helpers.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Asks for the children of one directory revision; carries only the repository id and that
    /// revision id.
    /// </summary>
    public class GetRevisionChildrenMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long DirectoryRevisionId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(DirectoryRevisionId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            DirectoryRevisionId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Tentative check-in request on a branch, with an optional changed tree and a try-check-in
    /// source.
    /// </summary>
    public class TryCheckInMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long BranchId;

        public Codice.CM.Common.Serialization
            .SerializedTreeChangedNode ChangedTree;

        public Codice.CM.Common.TryCheckinSource TryCiSource;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteLong(BranchId);

            // ChangedTree must not be null here, since its Data is read to build the presence
            // flag.
            writer.WriteBool(!(ChangedTree.Data == null));

            ChangedTree.Serialize(writer);

            // The try-check-in source is written last, after the optional tree, by the shared
            // Checkin helper.
            Serialization.ItemHandlerMessagesSerialization.Checkin
                .SerializeTryCheckinSource(TryCiSource, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();

            // A placeholder node (-1, null, false) is built first so ChangedTree is never null
            // after reading; it is filled from the stream only when the flag read next is true.
            ChangedTree = new Codice.CM.Common.Serialization
                .SerializedTreeChangedNode(-1, null, false);

            if (reader.ReadBoolean())
                ChangedTree.Deserialize(reader);

            // Reads the try-check-in source after the optional tree, matching the write order.
            TryCiSource = Serialization.ItemHandlerMessagesSerialization.Checkin
                .DeserializeTryCheckinSource(reader);
        }
    }

    /// <summary>
    /// Check-in request with a branch id, root revision id and check-in source, without a changed
    /// tree.
    /// </summary>
    public class CheckInMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long BranchId;
        public long RootRevId;

        public Codice.CM.Common.CheckinSource CiSource;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteLong(BranchId);
            // Branch id precedes root revision id; Deserialize relies on that order, since both
            // are plain 64-bit values.
            writer.WriteLong(RootRevId);

            // The check-in source comes last and is read back by the matching
            // DeserializeCheckinSource.
            Serialization.ItemHandlerMessagesSerialization.Checkin
                .SerializeCheckinSource(CiSource, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            RootRevId = reader.ReadInt64();

            CiSource = Serialization.ItemHandlerMessagesSerialization.Checkin
                .DeserializeCheckinSource(reader);
        }
    }

    /// <summary>
    /// Check-in variant that sends a changed tree instead of a root revision. It uses the same
    /// presence flag and placeholder rule as TryCheckInMessage but a regular check-in source.
    /// </summary>
    public class CheckInChangedTreeMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long BranchId;

        public Codice.CM.Common.Serialization
            .SerializedTreeChangedNode ChangedTree;

        public Codice.CM.Common.CheckinSource CiSource;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteLong(BranchId);

            // As in TryCheckInMessage, ChangedTree must be set before serializing, since its Data
            // decides the flag.
            writer.WriteBool(!(ChangedTree.Data == null));

            ChangedTree.Serialize(writer);

            Serialization.ItemHandlerMessagesSerialization.Checkin
                .SerializeCheckinSource(CiSource, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            BranchId = reader.ReadInt64();

            // Same placeholder as TryCheckInMessage: with a false flag the tree stays at -1, null,
            // false.
            ChangedTree = new Codice.CM.Common.Serialization
                .SerializedTreeChangedNode(-1, null, false);

            if (reader.ReadBoolean())
                ChangedTree.Deserialize(reader);

            CiSource = Serialization.ItemHandlerMessagesSerialization.Checkin
                .DeserializeCheckinSource(reader);
        }
    }

    /// <summary>
    /// Asks for the revision history of one item.
    /// </summary>
    public class GetRevisionHistoryMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long ItemId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteLong(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Its fields and wire layout match GetRevisionHistoryMessage and GetItemInfoMessage exactly,
    /// so the bytes alone do not tell these requests apart.
    /// </summary>
    public class GetRevisionTreeMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long ItemId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
        }
    }

    public class GetItemInfoMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long ItemId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Asks for the latest names of several items, sent as one id array.
    /// </summary>
    public class GetLastItemNamesMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public LongArray ItemIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ItemIds.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // The id array is created fresh and fills itself from the stream.
            ItemIds = new LongArray();
            ItemIds.Deserialize(reader);
        }
    }

    public class ChangeRevisionTypeMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long ItemId;
        public Codice.CM.Common.EnumRevisionType RevisionType;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(ItemId);
            // The revision type is sent as its 32-bit enum value and cast back unchecked, so a
            // value with no matching member survives as a plain number.
            writer.WriteInt((int)RevisionType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
            RevisionType = (Codice.CM.Common.EnumRevisionType)reader.ReadInt32();
        }
    }

    /// <summary>
    /// Asks for branch explorer data between two UTC times, given as raw tick counts.
    /// </summary>
    public class GetBranchExplorerMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long UtcStartTicks;
        public long UtcEndTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Start then end ticks are written unconverted; nothing here checks that start
            // precedes end.
            writer.WriteLong(UtcStartTicks);
            writer.WriteLong(UtcEndTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // Start ticks are read before end ticks, matching the write order.
            UtcStartTicks = reader.ReadInt64();
            UtcEndTicks = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Runs one structured query against one repository; the query is written by
    /// QuerySerialization.
    /// </summary>
    public class ExecuteSimpleQueryMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public Codice.CM.Common.Query Query;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The query goes after the repository id; Deserialize gets a query object back from
            // DeserializeQuery.
            Serialization.QuerySerialization.SerializeQuery(Query, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Query = Serialization.QuerySerialization.DeserializeQuery(reader);
        }
    }

    /// <summary>
    /// Batch of structured queries with a repository-id array in place of the single repository id.
    /// </summary>
    public class ExecuteSimpleQueriesMessage : INetworkMessage
    {
        public byte Version = 0;

        public LongArray RepIds;

        public PlasticPipe5.Codice.CM.Common.Query[] Queries;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // RepIds comes straight after the version header, with no single repository id before
            // it.
            RepIds.Serialize(writer);

            // Queries are written as a 32-bit count, then each query in turn; this count is
            // separate from RepIds, and nothing pairs the two arrays by length.
            writer.WriteInt(Queries.Length);
            for (int i = 0; i < Queries.Length; i++)
            {
                Serialization.QuerySerialization.SerializeQuery(Queries[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepIds = new LongArray();
            RepIds.Deserialize(reader);

            int numberOfQueries = reader.ReadInt32();

            // A count of zero gives an empty array, and no queries are read.
            Queries = new Codice.CM.Common.Query[numberOfQueries];

            for (int i = 0; i < numberOfQueries; i++)
            {
                Queries[i] = Serialization.QuerySerialization.DeserializeQuery(reader);
            }
        }
    }

    /// <summary>
    /// Sends a query as plain text rather than a structured query.
    /// </summary>
    public class ExecuteQueryMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public string Query;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The text is written as a string and read back with ReadString; its syntax is not
            // checked here.
            writer.WriteString(Query);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Query = reader.ReadString();
        }
    }

    /// <summary>
    /// Resolves a revision spec within one repository; the spec is written by
    /// ItemHandlerMessagesSerialization.
    /// </summary>
    public class ResolveRevSpecMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public Codice.CM.Common.RevSpec Spec;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            Serialization.ItemHandlerMessagesSerialization
                .SerializeRevSpec(Spec, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Spec = Serialization.ItemHandlerMessagesSerialization
                .DeserializeRevSpec(reader);
        }
    }

    /// <summary>
    /// Sends updated object info for one repository object.
    /// </summary>
    public class UpdateObjectMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;

        public Codice.CM.Common.RepObjectInfo RepObjectInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // Only the object's fields are written, after the repository id.
            Serialization.ObjectSerialization
                .SerializeRepObjectInfoFields(RepObjectInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // A new RepObjectInfo is created first because the helper fills an existing instance
            // field by field instead of returning one.
            RepObjectInfo = new Codice.CM.Common.RepObjectInfo();

            Serialization.ObjectSerialization
                .DeserializeRepObjectInfoFields(RepObjectInfo, reader);
        }
    }
}
