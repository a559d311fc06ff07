/*
 * Serializes replication status, pending changesets, branch filters and identity translation
 * tables for replication messages. An optional object is preceded by an Int64 marker: -5 means
 * null and nothing follows, while ID_FOR_NONNULL_OBJECT comes before the object's fields. Readers
 * only test for -5, so any other marker value is taken as present. Arrays and lists carry an Int32
 * count before their items. Each Serialize and Deserialize pair walks its fields in the same
 * order, so a field added on one side must be added at the same position on the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Serialization.Replication;

using PlasticPipe5.Codice.LogWrapper;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ReplicationHandlerMessagesSerialization
    {
        private const Int64 ID_FOR_NONNULL_OBJECT = -7;

        public static class ReplicationStatusSerializer
        {
            public static void SerializeReplicationStatus(
                ReplicationStatus replicationStatus,
                PlasticBinaryWriter writer)
            {
                // Status travels as Int16, so every EnumReplicationStatus value must fit that
                // range to round-trip. Progress follows as Int64, then the optional exception,
                // then the optional data info.
                writer.WriteShort((Int16)replicationStatus.Status);
                writer.WriteLong(replicationStatus.Progress);

                SerializeException(replicationStatus.ErrorException, writer);

                SerializeReplicatedDataInfo(replicationStatus.Info, writer);
            }

            public static ReplicationStatus DeserializeReplicationStatus(
                PlasticBinaryReader reader)
            {
                ReplicationStatus result = new ReplicationStatus();

                // The Int16 is cast straight back to the enum with no range check, so an unknown
                // status number is kept as it is.
                result.Status = (EnumReplicationStatus)reader.ReadInt16();
                result.Progress = reader.ReadInt64();
                result.ErrorException = DeserializeException(reader);
                result.Info = DeserializeReplicatedDataInfo(reader);
                return result;
            }

            static void SerializeException(
                Exception exception,
                PlasticBinaryWriter writer)
            {
                // A null exception is just the -5 marker, which DeserializeException turns back
                // into null without reading anything more.
                if (exception == null)
                {
                    writer.WriteLong(-5);
                    return;
                }

                writer.WriteLong(ID_FOR_NONNULL_OBJECT);

                ExceptionSerialization.SerializeException(exception, writer);
            }

            static Exception DeserializeException(
                PlasticBinaryReader reader)
            {
                long id = reader.ReadInt64();

                if (id == -5)
                    return null;

                // If rebuilding the exception fails, the message is logged at error level and the
                // stack trace at debug. The exception is then reported as null, so the caller gets
                // a status back instead of an exception thrown from here.
                try
                {
                    return ExceptionSerialization.DeserializeException(reader);
                }
                catch (Exception ex)
                {
                    ILog log = LogManager.GetLogger("ReplicationHandlerMessagesSerialization");
                    log.ErrorFormat("Error deserializing Exception. {0}",
                        ex.Message);
                    LogManager.GetLogger("ReplicationHandlerMessagesSerialization")
                              .Debug(ex.StackTrace);

                    // keep going with the null exception otherwise the entire
                    // Pull/Push to fail
                    return null;
                }
            }

            static void SerializeReplicatedDataInfo(
                ReplicatedDataInfo replicatedDataInfo,
                PlasticBinaryWriter writer)
            {
                if (replicatedDataInfo == null)
                {
                    writer.WriteLong(-5);
                    return;
                }

                writer.WriteLong(ID_FOR_NONNULL_OBJECT);

                // The fourteen counters are written as Int64 in a fixed order, and
                // DeserializeReplicatedDataInfo reads them back one by one. A new counter needs
                // its write and its read inserted at the same position in both methods.
                writer.WriteLong(replicatedDataInfo.CreatedRevs);
                writer.WriteLong(replicatedDataInfo.CreatedLinkReals);
                writer.WriteLong(replicatedDataInfo.CreatedMoveReals);
                writer.WriteLong(replicatedDataInfo.CreatedLinks);
                writer.WriteLong(replicatedDataInfo.CreatedRevisionMerges);
                writer.WriteLong(replicatedDataInfo.CreatedItems);
                writer.WriteLong(replicatedDataInfo.CreatedLabels);
                writer.WriteLong(replicatedDataInfo.CreatedLabelReals);
                writer.WriteLong(replicatedDataInfo.CreatedChangesets);
                writer.WriteLong(replicatedDataInfo.CreatedAttributes);
                writer.WriteLong(replicatedDataInfo.CreatedAttributeReals);
                writer.WriteLong(replicatedDataInfo.CreatedReviewComments);
                writer.WriteLong(replicatedDataInfo.CreatedReviews);
                writer.WriteLong(replicatedDataInfo.CreatedACLs);

                // CreatedBranches is an untyped IList, so it is first copied into a BranchInfo
                // array; a null list passes through as null.
                ObjectSerialization.SerializeBranchInfoArray(
                    GetBranchInfoArray(replicatedDataInfo.CreatedBranches), writer, false);

                SerializeMessages(replicatedDataInfo.Messages, writer);
            }

            static ReplicatedDataInfo DeserializeReplicatedDataInfo(
                PlasticBinaryReader reader)
            {
                long id = reader.ReadInt64();

                if (id == -5)
                    return null;

                ReplicatedDataInfo result = new ReplicatedDataInfo();

                result.CreatedRevs = reader.ReadInt64();
                result.CreatedLinkReals = reader.ReadInt64();
                result.CreatedMoveReals = reader.ReadInt64();
                result.CreatedLinks = reader.ReadInt64();
                result.CreatedRevisionMerges = reader.ReadInt64();
                result.CreatedItems = reader.ReadInt64();
                result.CreatedLabels = reader.ReadInt64();
                result.CreatedLabelReals = reader.ReadInt64();
                result.CreatedChangesets = reader.ReadInt64();
                result.CreatedAttributes = reader.ReadInt64();
                result.CreatedAttributeReals = reader.ReadInt64();
                result.CreatedReviewComments = reader.ReadInt64();
                result.CreatedReviews = reader.ReadInt64();
                result.CreatedACLs = reader.ReadInt64();

                // The branch array that is read back is wrapped in a new ArrayList to fill the
                // IList-typed CreatedBranches.
                result.CreatedBranches = new ArrayList(
                    ObjectSerialization.DeserializeBranchInfoArray(reader));

                result.Messages =  DeserializeMessages(reader);

                return result;
            }

            /// <summary>
            /// Returns null for a null list; otherwise returns a new array of the same length
            /// holding the list's items in order.
            /// </summary>
            static BranchInfo[] GetBranchInfoArray(IList branchInfos)
            {
                if (branchInfos == null)
                    return null;

                BranchInfo[] result = new BranchInfo[branchInfos.Count];

                branchInfos.CopyTo(result, 0);

                return result;
            }

            static void SerializeMessages(
                IList messages,
                PlasticBinaryWriter writer)
            {
                // A null list is written as count 0, so it reads back as an empty list rather than
                // null. Null entries inside the list do come back as null, because each message
                // carries its own marker.
                if (messages == null)
                {
                    writer.WriteInt(0);
                    return;
                }

                writer.WriteInt(messages.Count);

                foreach (PlasticMessage message in messages)
                    SerializePlasticMessage(message, writer);
            }

            static IList DeserializeMessages(PlasticBinaryReader reader)
            {
                int count = reader.ReadInt32();

                if (count < 0)
                    return null;

                ArrayList result = new ArrayList();

                for (int i = 0; i < count; i++)
                    result.Add(DeserializePlasticMessage(reader));

                return result;
            }

            static void SerializePlasticMessage(
                PlasticMessage message,
                PlasticBinaryWriter writer)
            {
                if (message == null)
                {
                    writer.WriteLong(-5);
                    return;
                }

                writer.WriteLong(ID_FOR_NONNULL_OBJECT);

                // A message is its key string followed by its argument array.
                // DeserializePlasticMessage rebuilds it from those two values through the
                // PlasticMessage(key, args) constructor.
                writer.WriteString(message.GetKey());

                SerializeStringArray(message.GetMsgArgs(), writer);
            }

            static PlasticMessage DeserializePlasticMessage(
                PlasticBinaryReader reader)
            {
                long id = reader.ReadInt64();

                if (id == -5)
                    return null;

                string key = reader.ReadString();
                string[] args = DeserializeStringArray(reader);

                return new PlasticMessage(key, args);
            }

            static void SerializeStringArray(
                string[] strings,
                PlasticBinaryWriter writer)
            {
                // A null array is written as -1 and reads back as null, while an empty array
                // writes 0 and reads back empty. For {"a","b"} the stream holds 2, "a", "b".
                if (strings == null)
                {
                    writer.WriteInt(-1);
                    return;
                }

                writer.WriteInt(strings.Length);

                foreach (string val in strings)
                    writer.WriteString(val);
            }

            static string[] DeserializeStringArray(
                PlasticBinaryReader reader)
            {
                int count = reader.ReadInt32();

                if (count < 0)
                    return null;

                List<string> result = new List<string>();

                for (int i = 0; i < count; i++)
                    result.Add(reader.ReadString());

                return result.ToArray();
            }
        }

        /// <summary>
        /// Writes the incoming changesets before the outgoing ones, and Deserialize assigns them in
        /// that same order; swapping one side would exchange the two lists. pendingCsets itself
        /// gets no null marker and is used directly, so callers must pass an instance.
        /// </summary>
        public class PendingChangesetsSerializer
        {
            public static void Serialize(
                PendingChangesets pendingCsets,
                PlasticBinaryWriter writer)
            {
                ObjectSerialization.SerializeChangesetInfoArray(
                    pendingCsets.Incoming, writer);

                ObjectSerialization.SerializeChangesetInfoArray(
                    pendingCsets.Outgoing, writer);
            }

            public static PendingChangesets Deserialize(
                PlasticBinaryReader reader)
            {
                PendingChangesets result = new PendingChangesets();

                result.Incoming = 
                    ObjectSerialization.DeserializeChangesetInfoArray(reader);

                result.Outgoing = 
                    ObjectSerialization.DeserializeChangesetInfoArray(reader);

                return result;
            }
        }

        public static class BranchesFilterSerializer
        {
            public static void SerializeBranchesFilter(
                BranchesFilter filter,
                PlasticBinaryWriter writer)
            {
                // A null filter is the -5 marker alone. Otherwise the excluded branch GUIDs are
                // written before the included ones and are read back in that order.
                if (filter == null)
                {
                    writer.WriteLong(-5);
                    return;
                }

                writer.WriteLong(ID_FOR_NONNULL_OBJECT);

                SerializedSyncObjectManager.SerializedGuids(
                    filter.ExcludedBranches, writer);

                SerializedSyncObjectManager.SerializedGuids(
                    filter.IncludedBranches, writer);
            }

            public static BranchesFilter DeserializeBranchesFilter(
                PlasticBinaryReader reader)
            {
                long objectId = reader.ReadInt64();

                if (objectId == -5)
                    return null;

                BranchesFilter result = new BranchesFilter();

                result.ExcludedBranches =
                    SerializedSyncObjectManager.DeserializeGuids(reader);

                result.IncludedBranches =
                    SerializedSyncObjectManager.DeserializeGuids(reader);

                return result;
            }
        }

        public static class TranslationTableSerializer
        {
            public static void SerializeSEIDTranslationTable(
                SEIDTranslationTable table, PlasticBinaryWriter writer)
            {
                // A null table and a table whose Entries is null both write count 0, so either one
                // reads back as a table with an empty Entries array.
                if (table == null || table.Entries == null)
                {
                    writer.WriteInt(0);
                    return;
                }

                writer.WriteInt(table.Entries.Length);

                for (int i = 0; i < table.Entries.Length; i++)
                {
                    SerializeSEIDTranslationEntry(table.Entries[i], writer);
                }
            }

            public static SEIDTranslationTable DeserializeSEIDTranslationTable(
                PlasticBinaryReader reader)
            {
                // There is no null marker here: the count is followed by that many entries, and a
                // new table is always returned.
                int entriesCount = reader.ReadInt32();
                SEIDTranslationTable result = new SEIDTranslationTable();

                List<SEIDTranslationEntry> entries = new List<SEIDTranslationEntry>();

                for (int i = 0; i < entriesCount; i++)
                {
                    entries.Add(DeserializeSEIDTranslationEntry(reader));
                }

                result.Entries = entries.ToArray();

                return result;
            }

            /// <summary>
            /// Each entry is two strings, OldName then NewName, and the reader fills them in that
            /// order.
            /// </summary>
            static void SerializeSEIDTranslationEntry(
                SEIDTranslationEntry entry, PlasticBinaryWriter writer)
            {
                writer.WriteString(entry.OldName);
                writer.WriteString(entry.NewName);
            }

            static SEIDTranslationEntry DeserializeSEIDTranslationEntry(
                PlasticBinaryReader reader)
            {
                SEIDTranslationEntry result = new SEIDTranslationEntry();

                result.OldName = reader.ReadString();
                result.NewName = reader.ReadString();

                return result;
            }
        }
    }
}
