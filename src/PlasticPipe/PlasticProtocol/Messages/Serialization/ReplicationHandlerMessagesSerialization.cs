/*
 * Encodes replication message payloads onto a PlasticBinaryWriter and decodes them from a
 * PlasticBinaryReader: lists of pushed files, a replication status with its optional error and
 * created-object counters, and pending incoming and outgoing changesets. Every Serialize method
 * has a Deserialize partner that reads the same fields in the same order, since the stream carries
 * no field names. Optional objects begin with a marker, -5 for null and -7 for present, while
 * arrays use a count in which a negative value means null. A pushed-file list keeps one SEID
 * dictionary for all its entries and writes it once at the end, so owners are resolved only after
 * every entry has been read.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using static Codice.CM.Common.SerializeHashInfo;
using Codice.LogWrapper;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ReplicationHandlerMessagesSerialization
    {
        /// <summary>
        /// bIncludeRevGuids and hashInfoOptions are not written to the stream, so the reader must
        /// be called with the same values or the revision fields will be misread.
        /// </summary>
        internal static void SerializePushedFileList(
            List<PushedFile> data,
            bool bIncludeRevGuids,
            Options hashInfoOptions,
            PlasticBinaryWriter bw)
        {
            // A null or empty list writes only the count 0 and no SEID table. This matches the
            // reader, which returns on 0 before it would read a table, so a null list comes back
            // as an empty list.
            if (data == null || data.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }
            bw.WriteInt32(data.Count);

            // A single dictionary collects SEIDs for every entry and is written once after the
            // loop, not once per file.
            Dictionary<SEID, short> seidsCache = new Dictionary<SEID, short>();
            SerializedObjectManager man = new SerializedObjectManager(
                seidsCache, // indexer
                true, // bUseEnumSerializationInt
                true); // bUse16BitsForObjectType

            foreach (PushedFile pushedFile in data)
            {
                // Each entry is the destination revision id followed by the source revision info,
                // and the reader builds each PushedFile in that same order.
                bw.WriteInt64(pushedFile.DstRevId);
                man.SerializeRevisionInfo(pushedFile.SrcRevInfo, bIncludeRevGuids, hashInfoOptions, bw);
            }

            SerializeSeids.SerializeSeidIndexCache(seidsCache, bw);
        }

        internal static List<PushedFile> DeserializePushedFileList(
            bool bIncludeRevGuids,
            Options hashInfoOptions,
            PlasticBinaryReader br)
        {
            // A null reader gives an empty list without reading anything.
            if (br == null)
            {
                return new List<PushedFile>();
            }
            int count = br.ReadInt32();
            List<PushedFile> result = new List<PushedFile>();

            if (count == 0)
            {
                return result;
            }

            SerializedObjectManager man = new SerializedObjectManager(
                null, // indexer
                true, // bUseEnumSerializationInt
                true); // bUse16BitsForObjectType

            for (int i = 0; i < count; ++i)
            {
                PushedFile pushedFile = new PushedFile();
                pushedFile.DstRevId = br.ReadInt64();
                pushedFile.SrcRevInfo = man.DeserializeRevisionInfo(bIncludeRevGuids, hashInfoOptions, br);
                result.Add(pushedFile);
            }

            // The SEID table comes after the last entry, so owners can only be resolved once all
            // entries have been read.
            SEID[] seids = SerializeSeids.DeserializeSeidArray(br);
            foreach (PushedFile pushedFile in result)
            {
                if (pushedFile != null)
                    pushedFile.SrcRevInfo.Owner = SerializeSeids.ResolveSeidField(
                        pushedFile.SrcRevInfo.Owner, seids);
            }
            return result;
        }

        /// <summary>
        /// The status is written with an Int16 header, and -5 in that header means a null status.
        /// Progress, the exception and the data info follow only when a status is present.
        /// </summary>
        public static class ReplicationStatusSerializer
        {
            public static void SerializeReplicationStatus(
                ReplicationStatus replicationStatus,
                PlasticBinaryWriter writer)
            {
                if (replicationStatus == null)
                {
                    writer.WriteInt16(-5);
                    return;
                }

                // The enum is narrowed to Int16, so its values must fit in a short; the reader
                // casts the same Int16 back to EnumReplicationStatus.
                writer.WriteInt16((short)replicationStatus.Status);
                writer.WriteInt64(replicationStatus.Progress);

                SerializeException(replicationStatus.ErrorException, writer);

                SerializeReplicatedDataInfo(replicationStatus.Info, writer);
            }

            public static ReplicationStatus
                DeserializeReplicationStatus(
                PlasticBinaryReader reader)
            {
                short statusState = reader.ReadInt16();

                if (statusState == -5)
                    return null;

                ReplicationStatus status = new ReplicationStatus();
                status.Status = (EnumReplicationStatus)statusState;
                status.Progress = reader.ReadInt64();

                status.ErrorException = DeserializeException(reader);
                status.Info = DeserializeReplicatedDataInfo(reader);
                return status;
            }

            static void SerializeException(
                Exception exception,
                PlasticBinaryWriter writer)
            {
                // -5 marks a missing exception and -7 a present one; the reader checks only for
                // -5, so it treats any other value as present.
                if (exception == null)
                {
                    writer.WriteInt64(-5L);
                    return;
                }

                writer.WriteInt64(-7L);

                ExceptionSerialization.SerializeException(exception, writer);
            }

            static Exception DeserializeException(PlasticBinaryReader reader)
            {
                if (reader.ReadInt64() == -5L)
                    return null;

                // If the exception cannot be rebuilt, the error message is logged at error level,
                // the stack trace at debug level, and null is returned.
                // DeserializeReplicationStatus then goes on to read Info.
                try
                {
                    return ExceptionSerialization.DeserializeException(reader);
                }
                catch(Exception ex)
                {
                    ILog log = LogManager.GetLogger("ReplicationHandlerMessagesSerialization");
                    log.ErrorFormat(
                        "Error deserializing Exception. {0}", ex.Message);
                    log.Debug(ex.StackTrace);
                    return null;
                }
            }

            static void SerializeReplicatedDataInfo(
                ReplicatedDataInfo replicatedDataInfo,
                PlasticBinaryWriter writer)
            { 
                if (replicatedDataInfo == null) 
                {
                    writer.WriteInt64(-5L);
                    return; 
                }

                // The fourteen counters follow in a fixed order that DeserializeReplicatedDataInfo
                // repeats exactly, so adding or moving a counter needs the same change on both
                // sides.
                writer.WriteInt64(-7L);

                writer.WriteInt64(replicatedDataInfo.CreatedRevs);
                writer.WriteInt64(replicatedDataInfo.CreatedLinkReals);
                writer.WriteInt64(replicatedDataInfo.CreatedMoveReals);
                writer.WriteInt64(replicatedDataInfo.CreatedLinks);
                writer.WriteInt64(replicatedDataInfo.CreatedRevisionMerges);
                writer.WriteInt64(replicatedDataInfo.CreatedItems);
                writer.WriteInt64(replicatedDataInfo.CreatedLabels);
                writer.WriteInt64(replicatedDataInfo.CreatedLabelReals);
                writer.WriteInt64(replicatedDataInfo.CreatedChangesets);
                writer.WriteInt64(replicatedDataInfo.CreatedAttributes);
                writer.WriteInt64(replicatedDataInfo.CreatedAttributeReals);
                writer.WriteInt64(replicatedDataInfo.CreatedReviewComments);
                writer.WriteInt64(replicatedDataInfo.CreatedReviews);
                writer.WriteInt64(replicatedDataInfo.CreatedACLs);

                // CreatedBranches is a non-generic IList, so it is copied into a BranchInfo array
                // before being passed to ObjectSerialization.
                ObjectSerialization.SerializeBranchInfoArray(
                    GetBranchInfoArray(replicatedDataInfo.CreatedBranches),
                    writer,
                    false);

                SerializeMessages(
                    replicatedDataInfo.Messages,
                    writer);
            }

            static ReplicatedDataInfo
                DeserializeReplicatedDataInfo(PlasticBinaryReader reader)
            {
                if (reader.ReadInt64() == -5L)
                    return null;

                ReplicatedDataInfo repDataInfo = new ReplicatedDataInfo();

                repDataInfo.CreatedRevs = reader.ReadInt64();
                repDataInfo.CreatedLinkReals = reader.ReadInt64();
                repDataInfo.CreatedMoveReals = reader.ReadInt64();
                repDataInfo.CreatedLinks = reader.ReadInt64();
                repDataInfo.CreatedRevisionMerges = reader.ReadInt64();
                repDataInfo.CreatedItems = reader.ReadInt64();
                repDataInfo.CreatedLabels = reader.ReadInt64();
                repDataInfo.CreatedLabelReals = reader.ReadInt64();
                repDataInfo.CreatedChangesets = reader.ReadInt64();
                repDataInfo.CreatedAttributes = reader.ReadInt64();
                repDataInfo.CreatedAttributeReals = reader.ReadInt64();
                repDataInfo.CreatedReviewComments = reader.ReadInt64();
                repDataInfo.CreatedReviews = reader.ReadInt64();
                repDataInfo.CreatedACLs = reader.ReadInt64();

                // The decoded branch array is wrapped in a new List<BranchInfo>, so
                // CreatedBranches comes back as a list rather than as the array that was written.
                repDataInfo.CreatedBranches = new List<BranchInfo>(
                    ObjectSerialization.DeserializeBranchInfoArray(reader));

                repDataInfo.Messages = DeserializeMessages(reader);

                return repDataInfo;
            }

            /// <summary>
            /// Copies a non-generic list into a typed array with CopyTo, so every element must be a
            /// BranchInfo for the copy to succeed. A null list stays null.
            /// </summary>
            static BranchInfo[] GetBranchInfoArray(IList branchInfos)
            {
                if (branchInfos == null)
                    return null;

                BranchInfo[] result = new BranchInfo[branchInfos.Count];
                branchInfos.CopyTo(result, 0);
                return result;
            }

            /// <summary>
            /// A null message list is written as count 0, so it comes back as an empty list;
            /// DeserializeMessages returns null only for a negative count. The foreach casts each
            /// element to PlasticMessage.
            /// </summary>
            static void SerializeMessages(IList messages, PlasticBinaryWriter writer)
            {
                if (messages == null)
                {
                    writer.WriteInt32(0);
                    return;
                }
                writer.WriteInt32(messages.Count);
                foreach (PlasticMessage msg in messages)
                {
                    SerializePlasticMessage(msg, writer);
                }
            }

            static List<PlasticMessage>
                DeserializeMessages(PlasticBinaryReader reader)
            {
                int count = reader.ReadInt32();
                if (count < 0)
                    return null;
                List<PlasticMessage> msgs = new List<PlasticMessage>();
                for (int i = 0; i < count; i++)
                {
                    msgs.Add(DeserializePlasticMessage(reader));
                }
                return msgs;
            }

            /// <summary>
            /// Each message has its own -5/-7 marker, so a null entry inside the list arrives as
            /// null on the other side.
            /// </summary>
            static void SerializePlasticMessage(
                PlasticMessage message,
                PlasticBinaryWriter writer)
            {
                if (message == null)
                { 
                    writer.WriteInt64(-5L);
                    return;
                }
                writer.WriteInt64(-7L);
                // The key is written first and then the arguments; the reader rebuilds the message
                // from these two parts with the PlasticMessage constructor.
                writer.WriteString(message.GetKey());
                SerializeStringArray(message.GetMsgArgs(), writer);
            }

            static PlasticMessage DeserializePlasticMessage(
                PlasticBinaryReader reader)
            {
                if (reader.ReadInt64() == -5L)
                    return null;

                string key = reader.ReadString();
                string[] args = DeserializeStringArray(reader);

                return new PlasticMessage(key, args);
            }

            static void SerializeStringArray(
                string[] strings,
                PlasticBinaryWriter writer)
            {
                // -1 marks a null array so it stays distinct from an empty one; the reader treats
                // any negative count as null.
                if (strings == null)
                {
                    writer.WriteInt32(-1);
                    return;
                }

                writer.WriteInt32(strings.Length);
                foreach (string s in strings)
                {
                    writer.WriteString(s);
                }
            }

            static string[] DeserializeStringArray(
                PlasticBinaryReader reader)
            {
                int count = reader.ReadInt32();
                if (count < 0)
                    return null;

                List<string> strings = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    strings.Add(reader.ReadString());
                }

                return strings.ToArray();
            }
        }

        /// <summary>
        /// Writes the incoming changesets and then the outgoing ones through ObjectSerialization,
        /// and Deserialize reads the two arrays back in that order. pendingCsets is dereferenced,
        /// so it must not be null.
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
                result.Incoming = ObjectSerialization.DeserializeChangesetInfoArray(reader);
                result.Outgoing = ObjectSerialization.DeserializeChangesetInfoArray(reader);
                return result;
            }
        }
    }
}
