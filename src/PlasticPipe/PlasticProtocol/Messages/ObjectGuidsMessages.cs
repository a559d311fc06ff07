/*
 * Defines versioned request and response messages that implement INetworkMessage, each pairing a
 * Serialize and a Deserialize method that write and read the same fields in the same order. Every
 * Serialize first writes the Version byte through MethodVersion.Serialize, and every Deserialize
 * first reads that byte back into Version, so the sender's version decides which fields follow.
 * Request messages mostly carry a RepId followed by ids, counts or flags. Response messages hand
 * their payload to shared helpers such as ObjectSerialization, QuerySerialization or
 * ItemHandlerMessagesSerialization, passing version-derived flags so both sides agree on the
 * layout.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Wire layout is the version byte, the RepId, an Int32 count and then that many GUIDs, each
    /// encoded by SerializedObjectManager.
    /// </summary>
    internal class GetChangesetsInfoByGuidMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal RepId RepId;
        /// <summary>
        /// Must be non-null before Serialize, because Count is read directly. Deserialize replaces
        /// it with a new List rather than filling an existing one.
        /// </summary>
        internal System.Collections.Generic.IList<Guid> GUIDS;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The count prefix tells the reader how many GUID entries to consume. For example,
            // three GUIDs are written as 3 followed by three GUID encodings.
            writer.WriteInt32(GUIDS.Count);

            for (int i = 0; i < GUIDS.Count; i++)
            {
                SerializedObjectManager.SerializeGUID(GUIDS[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int count = reader.ReadInt32();
            // With a negative count the loop below would just run zero times and yield an empty
            // list, so this check turns a corrupt count into an InvalidDataException instead.
            if (count < 0)
                throw new System.IO.InvalidDataException("Invalid GUID count: " + count);

            // Created without a preset capacity, so no memory is reserved from the count itself.
            // The list grows only as entries are actually read.
            GUIDS = new System.Collections.Generic.List<Guid>();

            for (int i = 0; i < count; i++)
                GUIDS.Add(SerializedObjectManager.DeserializeGUID(reader));
        }
    }

    /// <summary>
    /// Same shape as the GUID request, but each element is an Int64 changeset number: version,
    /// RepId, Int32 count, then the numbers.
    /// </summary>
    internal class GetChangesetsInfoByCsetNumberMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal RepId RepId;
        internal System.Collections.Generic.List<long> CsetNumbers;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt32(CsetNumbers.Count);

            for (int i = 0; i < CsetNumbers.Count; i++)
                writer.WriteInt64(CsetNumbers[i]);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int count = reader.ReadInt32();
            if (count < 0)
                throw new System.IO.InvalidDataException("Invalid changeset count: " + count);

            CsetNumbers = new System.Collections.Generic.List<long>();
            for (int i = 0; i < count; i++)
                CsetNumbers.Add(reader.ReadInt64());
        }
    }

    /// <summary>
    /// Fixed layout with no counts: version, RepId, then the Int64 BranchId.
    /// </summary>
    internal class GetNotMergedHeadsOnBranchMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal RepId RepId;
        internal long BranchId;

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

    /// <summary>
    /// Carries two length-prefixed Int64 lists in a fixed order, base changesets first and heads
    /// second. Deserialize must consume them in that same order.
    /// </summary>
    internal class GetUnlinkedFromBaseChangesetMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal RepId RepId;
        internal System.Collections.Generic.IList<long> BaseCsets;
        internal System.Collections.Generic.IList<long> Heads;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // For example, BaseCsets [10, 12] and Heads [20] go on the wire as 2, 10, 12, 1, 20.
            writer.WriteInt32(BaseCsets.Count);
            for (int i = 0; i < BaseCsets.Count; i++)
            {
                writer.WriteInt64(BaseCsets[i]);
            }

            writer.WriteInt32(Heads.Count);
            for (int i = 0; i < Heads.Count; i++)
            {
                writer.WriteInt64(Heads[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // The length variable is reused for the second list after the first list has been
            // fully read.
            int length = reader.ReadInt32();
            if (length < 0)
                throw new System.IO.InvalidDataException("Invalid base changeset count: " + length);

            BaseCsets = new System.Collections.Generic.List<long>();
            for (int i = 0; i < length; i++)
            {
                BaseCsets.Add(reader.ReadInt64());
            }

            // Each list gets its own negative-count check, so corruption in either count raises
            // InvalidDataException.
            length = reader.ReadInt32();
            if (length < 0)
                throw new System.IO.InvalidDataException("Invalid head count: " + length);

            Heads = new System.Collections.Generic.List<long>();
            for (int i = 0; i < length; i++)
            {
                Heads.Add(reader.ReadInt64());
            }
        }
    }

    /// <summary>
    /// Layout is version, RepId, then an unsigned 64-bit tick value.
    /// </summary>
    internal class GetMergeLinksMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal RepId RepId;
        internal ulong FromUtcTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Written unsigned and read back with ReadUInt64, so this field has no negative values
            // to reject.
            writer.WriteUInt64(FromUtcTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            FromUtcTicks = reader.ReadUInt64();
        }
    }

    /// <summary>
    /// Two layouts: version 0 sends only the merge source and item id. Version 1 adds a
    /// MaxResponseVersion byte after the version and switches the merge source hash encoding to
    /// binary.
    /// </summary>
    internal class GetChangesetTreeForVirtualRevisionMessage : INetworkMessage
    {
        internal byte Version = 1;
        /// <summary>
        /// Defaults to 3 and is sent only when Version is at least 1.
        /// </summary>
        internal byte MaxResponseVersion = 3;
        internal MergeSource MergeSource;
        internal long ItemId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // A version-0 reader does not expect this byte, and writing it anyway would shift
            // every field after it.
            if (Version >= 1)
            {
                writer.WriteByte(MaxResponseVersion);
            }

            // The three middle arguments are derived from Version: false always, Version >= 1, and
            // None or UseBinary hash options. Deserialize passes exactly the same values, so both
            // sides use one merge source layout.
            Codice.CM.Common.Serialization.SerializeMergeSource.Serialize(
                MergeSource,
                false,
                Version >= 1,
                Version < 1 ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                writer);
            writer.WriteInt64(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            // For a version-0 message this becomes 0 rather than the field initializer's 3,
            // because no byte was sent.
            MaxResponseVersion = Version >= 1 ? reader.ReadByte() : (byte)0;

            MergeSource = Codice.CM.Common.Serialization.SerializeMergeSource.Deserialize(
                false,
                Version >= 1,
                Version < 1 ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary,
                reader);
            // ItemId is read last, after the merge source, matching the write order.
            ItemId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// The Int64 id array is encoded entirely by the LongArray helper, which owns its count prefix.
    /// </summary>
    internal class GetObjectGuidsMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal RepId RepId;
        internal long[] ObjIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(ObjIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjIds = LongArray.Deserialize(reader);
        }
    }

    /// <summary>
    /// Carries only a repository name string and no RepId. It writes version 2 and passes the
    /// bounds 0 to 2 when reading.
    /// </summary>
    internal class GetLockRuleMessage : INetworkMessage
    {
        internal byte Version = 2;
        internal string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Versions 0 through 2 share one layout here, so the version read back is only
            // recorded and does not change what follows.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            RepName = reader.ReadString();
        }
    }

    /// <summary>
    /// Layout is version, RepId, rule string, then a boolean DryRun flag, read back in that order.
    /// </summary>
    internal class AddLockRuleMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal RepId RepId;
        internal string NewRule;
        internal bool DryRun;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(NewRule);
            writer.WriteBool(DryRun);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            NewRule = reader.ReadString();
            DryRun = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Marked obsolete in favour of LockExtendedItemsMessage. It writes version 1, and its lock
    /// source is encoded by the shared Lock helper.
    /// </summary>
    [Obsolete("LockItems call is deprected. Please use LockExtendedItems instead.")]
    internal class LockItemsMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal RepId RepId;
        internal LockRepSource LockSource;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Lock.SerializeLockRepSource(LockSource, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LockSource = PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Lock.DeserializeLockRepSource(reader);
        }
    }

    /// <summary>
    /// Accepts versions 1 to 3 when reading. Version is also passed to the lock source helper, so
    /// that part's layout can vary too. The Options byte exists only from version 3.
    /// </summary>
    internal class LockExtendedItemsMessage : INetworkMessage
    {
        internal byte Version = 3;
        internal RepId RepId;
        internal ExtendedLockRepSource LockSource;
        internal LockOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Lock.SerializeExtendedLockRepSource(LockSource, Version, writer);

            // For versions below 3 the payload ends after the lock source. Deserialize stops at
            // the same point, leaving Options at whatever value it already held.
            if (Version < 3)
                return;

            // LockOptions is sent as a single byte, so only values that fit in a byte go through
            // unchanged.
            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 3);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LockSource = PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Lock.DeserializeExtendedLockRepSource(reader, Version);

            if (Version < 3)
                return;

            Options = (LockOptions)reader.ReadByte();
        }
    }

    /// <summary>
    /// Three layouts. Version 1 is RepId, an empty string and the items. Version 2 replaces the
    /// string with BranchId and adds an EditLockType byte after the items. Version 3 also appends
    /// WorkspaceGuid.
    /// </summary>
    internal class EditLockedItemsMessage : INetworkMessage
    {
        internal byte Version = 3;
        internal RepId RepId;
        /// <summary>
        /// Defaults to -1. A version-1 message never carries it, so on a fresh instance it stays -1
        /// after deserializing.
        /// </summary>
        public long BranchId = -1;
        internal LockRepItem[] LockItems;
        internal EditLockType EditLockType;
        internal Guid WorkspaceGuid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The version-1 slot at this position is a string, so an empty placeholder keeps the
            // following fields where a version-1 reader expects them.
            if (Version == 1)
                writer.WriteString(string.Empty);
            else
                writer.WriteInt64(BranchId);

            PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Lock.SerializeLockRepItemArray(LockItems, writer);

            if (Version == 1)
                return;

            writer.WriteByte((byte)EditLockType);

            if (Version == 2)
                return;

            SerializedObjectManager.SerializeGUID(WorkspaceGuid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 3);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            if (Version == 1)
                reader.ReadString();
            else
                BranchId = reader.ReadInt64();

            LockItems = PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Lock.DeserializeLockRepItemArray(reader);

            // Version 1 carries no lock type, so the receiver assumes UnlockLegacy and stops
            // reading.
            if (Version == 1)
            {
                EditLockType = EditLockType.UnlockLegacy;
                return;
            }

            EditLockType = (EditLockType)reader.ReadByte();

            // A version-2 payload ends after the lock type byte, so WorkspaceGuid keeps its
            // current value, which is Guid.Empty on a fresh instance.
            if (Version == 2)
                return;

            WorkspaceGuid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }

    /// <summary>
    /// Layout is version, RepId, the Int64 object id, then ObjectType and MergeChangeType as one
    /// byte each.
    /// </summary>
    internal class GetRevisionMergesMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal RepId RepId;
        internal long ObjId;
        internal ObjectType ObjectType;
        internal MergeChangeType MergeChangeType;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjId);
            writer.WriteByte((byte)ObjectType);
            writer.WriteByte((byte)MergeChangeType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
            ObjectType = (ObjectType)reader.ReadByte();
            MergeChangeType = (MergeChangeType)reader.ReadByte();
        }
    }

    /// <summary>
    /// Sends a single query result whose encoding depends on QueryResultType and Version. It writes
    /// version 6 and passes the bounds 0 to 6 when reading.
    /// </summary>
    internal class QueryResultResponseMessage : INetworkMessage
    {
        internal byte Version = 6;
        internal object QueryResult;
        internal EnumQueryObjectType QueryResultType;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            PlasticPipe.PlasticProtocol.Messages.Serialization.QuerySerialization.SerializeQueryResult(
                QueryResult, writer, QueryResultType, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 6);

            // Only QueryResult is restored here. QueryResultType is used only when writing and
            // keeps its prior value on the receiving side.
            QueryResult = PlasticPipe.PlasticProtocol.Messages.Serialization.QuerySerialization.DeserializeQueryResult(
                reader, Version);
        }
    }

    /// <summary>
    /// QueryResultTypes is indexed in parallel with QueryResults, so it needs at least as many
    /// entries or Serialize throws when indexing it.
    /// </summary>
    internal class QueryResultArrayResponseMessage : INetworkMessage
    {
        internal byte Version = 6;
        internal object[] QueryResults;
        internal EnumQueryObjectType[] QueryResultTypes;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The Int32 result count comes first, then each result is encoded with its own type
            // and the shared Version.
            writer.WriteInt32(QueryResults.Length);

            for (int idxQueryResult = 0; idxQueryResult < QueryResults.Length; idxQueryResult++)
            {
                PlasticPipe.PlasticProtocol.Messages.Serialization.QuerySerialization.SerializeQueryResult(
                    QueryResults[idxQueryResult], writer, QueryResultTypes[idxQueryResult], Version);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 6);

            int queryResultsLength = reader.ReadInt32();
            // A negative count is rejected instead of silently producing an empty array.
            if (queryResultsLength < 0)
                throw new System.IO.InvalidDataException("Invalid query result count: " + queryResultsLength);

            System.Collections.Generic.List<object> queryResults = new System.Collections.Generic.List<object>();

            for (int idxQueryResult = 0; idxQueryResult < queryResultsLength; idxQueryResult++)
            {
                queryResults.Add(
                    PlasticPipe.PlasticProtocol.Messages.Serialization.QuerySerialization.DeserializeQueryResult(
                    reader, Version));
            }

            // Only the results array is rebuilt, and QueryResultTypes is not filled on the
            // receiving side.
            QueryResults = queryResults.ToArray();
        }
    }

    /// <summary>
    /// Writing always produces an empty body. When reading, a zero length returns normally, while
    /// any positive length is drained from the stream and then rejected with NotSupportedException.
    /// </summary>
    internal class ExecuteQueryResultResponseMessage : INetworkMessage
    {
        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The zero length is the whole body, which the Deserialize path below accepts without
            // error.
            writer.WriteInt32(0);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int lengthBytes = reader.ReadInt32();
            if (lengthBytes == 0)
                return;

            if (lengthBytes < 0)
                throw new System.IO.InvalidDataException("Invalid query result length: " + lengthBytes);

            // The pooled buffer request is capped at 4096 bytes, so large payloads are consumed in
            // chunks. For example, a 10000-byte payload with a 4096-byte buffer is read as 4096,
            // 4096 and then 1808.
            byte[] rawObject = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                Math.Min(lengthBytes, 4096));

            try
            {
                int remaining = lengthBytes;
                // The chunk size starts at the buffer's real length and is trimmed to the bytes
                // that remain, so a buffer larger than requested never causes overreading.
                int chunkSize = rawObject.Length;
                while (remaining > 0)
                {
                    if (chunkSize > remaining)
                        chunkSize = remaining;

                    // Read can return fewer bytes than requested, so remaining is reduced by the
                    // actual count. A result of zero or less means the stream ended before
                    // lengthBytes were consumed.
                    int read = reader.Read(rawObject, 0, chunkSize);
                    if (read <= 0)
                        throw new System.IO.EndOfStreamException();

                    remaining -= read;
                }
            }
            finally
            {
                // In finally so the buffer goes back to the pool even when EndOfStreamException is
                // thrown mid-read.
                FlexibleBufferPool.Shared.ReturnBuffer(rawObject);
            }

            // The payload bytes have already been consumed at this point, so the stream sits just
            // past this message when the exception propagates.
            throw new NotSupportedException("Custom SQL queries are not supported");
        }
    }

    /// <summary>
    /// Sends one RevisionInfo. The version byte decides the hash encoding and which hash kinds the
    /// reader will refuse, through GetHashInfoOptions.
    /// </summary>
    internal class RevisionInfoResponseMessage : INetworkMessage
    {
        internal byte Version = 3;
        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;
        internal RevisionInfo RevisionInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeSingleRevisionInfo(
                RevisionInfo, GetHashInfoOptions(Version), writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);
            RevisionInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.DeserializeSingleRevisionInfo(
                GetHashInfoOptions(Version), reader);
        }

        /// <summary>
        /// Builds the flags with |=. Version 0 gives None plus both Fail flags, version 1 adds
        /// UseBinary, version 2 gives UseBinary and FailIfSha256OrNewer, and version 3 gives
        /// UseBinary alone.
        /// </summary>
        private static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options hashOptions = SerializeHashInfo.Options.None;

            if (version >= 1)
            {
                hashOptions |= SerializeHashInfo.Options.UseBinary;
            }

            if (version < XXHASH128_SUPPORT_VERSION)
            {
                hashOptions |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;
            }

            if (version < SHA256_SUPPORT_VERSION)
            {
                hashOptions |= SerializeHashInfo.Options.FailIfSha256OrNewer;
            }

            return hashOptions;
        }
    }

    /// <summary>
    /// Wraps the list in a RevisionInfoArray adapter. It is given the data to write, or null when
    /// reading, and the parsed list is then taken from adapter.Data.
    /// </summary>
    internal class RevisionInfoArrayResponseMessage : INetworkMessage
    {
        internal byte Version = 3;
        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;
        internal System.Collections.Generic.List<RevisionInfo> RevisionInfos;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Codice.CM.Common.Serialization.RevisionInfoArray adapter =
                new Codice.CM.Common.Serialization.RevisionInfoArray(
                    RevisionInfos, Version >= 1, GetHashInfoOptions(Version));

            adapter.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            Codice.CM.Common.Serialization.RevisionInfoArray adapter =
                new Codice.CM.Common.Serialization.RevisionInfoArray(
                    null, Version >= 1, GetHashInfoOptions(Version));

            adapter.Deserialize(reader);

            RevisionInfos = adapter.Data;
        }

        /// <summary>
        /// Uses the same thresholds as RevisionInfoResponseMessage: binary from 1, xxHash128 from 2
        /// and SHA-256 from 3. Both copies must change together to keep the two responses
        /// consistent.
        /// </summary>
        private static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options hashOptions = SerializeHashInfo.Options.None;

            if (version >= 1)
            {
                hashOptions |= SerializeHashInfo.Options.UseBinary;
            }

            if (version < XXHASH128_SUPPORT_VERSION)
            {
                hashOptions |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;
            }

            if (version < SHA256_SUPPORT_VERSION)
            {
                hashOptions |= SerializeHashInfo.Options.FailIfSha256OrNewer;
            }

            return hashOptions;
        }
    }

    /// <summary>
    /// Version 0 only, and the whole child item array is encoded by the shared item-handler helper.
    /// </summary>
    internal class ChildItemArrayResponseMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal ChildItem[] ChildItems;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.SerializeChildItemArray(ChildItems, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ChildItems = PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.DeserializeChildItemArray(reader);
        }
    }

    /// <summary>
    /// Starts with a boolean null marker. When the array exists, it is followed by an Int32 count
    /// and then each exception encoded by the Checkin helper.
    /// </summary>
    internal class CheckInExceptionArrayResponseMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal Codice.CM.Common.Tree.CheckinException[] CheckInExceptionArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The flag means the array is null, so true is followed by nothing and false by the
            // count and elements.
            writer.WriteBool(CheckInExceptionArray == null);

            if (CheckInExceptionArray == null)
                return;

            writer.WriteInt32(CheckInExceptionArray.Length);

            for (int i = 0; i < CheckInExceptionArray.Length; i++)
            {
                PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Checkin.SerializeCheckInException(CheckInExceptionArray[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // A true marker leaves CheckInExceptionArray unassigned, which is null on a fresh
            // instance.
            if (reader.ReadBoolean())
                return;

            int length = reader.ReadInt32();
            // A negative count is rejected before any element is read.
            if (length < 0)
                throw new System.IO.InvalidDataException("Invalid check-in exception count: " + length);

            System.Collections.Generic.List<Codice.CM.Common.Tree.CheckinException> checkInExceptions =
                new System.Collections.Generic.List<Codice.CM.Common.Tree.CheckinException>();

            for (int i = 0; i < length; i++)
            {
                checkInExceptions.Add(PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Checkin.DeserializeCheckInException(reader));
            }

            CheckInExceptionArray = checkInExceptions.ToArray();
        }
    }

    /// <summary>
    /// The Version &gt;= 1 flag and the hash options are passed in the same order on both sides.
    /// The hash thresholds are 2 for xxHash128 and 3 for SHA-256.
    /// </summary>
    internal class CheckInResultResponseMessage : INetworkMessage
    {
        internal byte Version = 3;
        internal const byte XXHASH128_SUPPORT_VERSION = 2;
        internal const byte SHA256_SUPPORT_VERSION = 3;
        internal CheckInResult CheckInResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Checkin.SerializeCheckInResult(
                CheckInResult,
                Version >= 1,
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);

            CheckInResult = PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.Checkin.DeserializeCheckInResult(
                Version >= 1,
                GetHashInfoOptions(Version),
                reader);
        }

        /// <summary>
        /// For example, version 0 yields None with both Fail flags, version 2 yields UseBinary and
        /// FailIfSha256OrNewer, and version 3 yields UseBinary only.
        /// </summary>
        private static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options hashOptions = SerializeHashInfo.Options.None;

            if (version >= 1)
            {
                hashOptions |= SerializeHashInfo.Options.UseBinary;
            }

            if (version < XXHASH128_SUPPORT_VERSION)
            {
                hashOptions |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;
            }

            if (version < SHA256_SUPPORT_VERSION)
            {
                hashOptions |= SerializeHashInfo.Options.FailIfSha256OrNewer;
            }

            return hashOptions;
        }
    }

    /// <summary>
    /// History uses thresholds one step later than the other responses: binary hashes from 2,
    /// xxHash128 from 3 and SHA-256 from 4. It also passes two layout flags, Version &gt;= 1 and
    /// Version &gt;= 2.
    /// </summary>
    internal class HistoryBaseArrayResponseMessage : INetworkMessage
    {
        internal byte Version = 4;
        internal const byte XXHASH128_SUPPORT_VERSION = 3;
        internal const byte SHA256_SUPPORT_VERSION = 4;
        internal Codice.CM.Common.HistoryBase[] History;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.History.
                SerializeHistoryBaseArray(
                    History, Version >= 1, Version >= 2, GetHashInfoOptions(Version), writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 4);

            History = PlasticPipe.PlasticProtocol.Messages.Serialization.ItemHandlerMessagesSerialization.History.
                DeserializeHistoryBaseArray(
                    Version >= 1, Version >= 2, GetHashInfoOptions(Version), reader);
        }

        /// <summary>
        /// For example, version 1 gives None plus both Fail flags, with no binary encoding unlike
        /// the other responses. Version 3 gives UseBinary and FailIfSha256OrNewer, and version 4
        /// gives UseBinary alone.
        /// </summary>
        private static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            SerializeHashInfo.Options hashOptions = SerializeHashInfo.Options.None;

            if (version >= 2)
            {
                hashOptions |= SerializeHashInfo.Options.UseBinary;
            }

            if (version < XXHASH128_SUPPORT_VERSION)
            {
                hashOptions |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;
            }

            if (version < SHA256_SUPPORT_VERSION)
            {
                hashOptions |= SerializeHashInfo.Options.FailIfSha256OrNewer;
            }

            return hashOptions;
        }
    }

    /// <summary>
    /// Version 0 only, with a single ItemInfo encoded by ObjectSerialization.
    /// </summary>
    internal class ItemInfoResponseMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal ItemInfo ItemInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeSingleItemInfo(
                ItemInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ItemInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.DeserializeSingleItemInfo(reader);
        }
    }

    /// <summary>
    /// Version 0 only, with a single ChangesetInfo encoded by ObjectSerialization.
    /// </summary>
    internal class ChangesetInfoResponseMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal ChangesetInfo CsetInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeSingleChangesetInfo(
                CsetInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            CsetInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.DeserializeSingleChangesetInfo(reader);
        }
    }

    /// <summary>
    /// Keeps a List in memory but sends it through the array helper. ToArray on the way out means
    /// ChangesetsInfo must be non-null before Serialize.
    /// </summary>
    internal class ChangesetInfoListResponseMessage : INetworkMessage
    {
        internal byte Version = 0;
        internal System.Collections.Generic.List<ChangesetInfo> ChangesetsInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.SerializeChangesetInfoArray(
                ChangesetsInfo.ToArray(), writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // The deserialized array is copied into a new List, so the field is never the helper's
            // array itself.
            ChangesetsInfo = new System.Collections.Generic.List<ChangesetInfo>(
                PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization.DeserializeChangesetInfoArray(reader));
        }
    }
}
