/*
 * Writes and reads a MergeSource as a fixed-order binary record. The changeset and branch ids and
 * the merge options come first, then the client-side repository info. Three optional sections
 * follow, each preceded by a presence flag: pending merge links, previously solved conflicts and
 * workspace changes. An optional cloaked-info section comes last. Nothing in the stream records
 * includeCloakedInfo, includeRevGuids or the hash options, so Deserialize must get the same values
 * Serialize used.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    internal static class SerializeMergeSource
    {

        /// <summary>
        /// Writes the current layout, which DeserializeLatestFormat reads back exactly.
        /// </summary>
        internal static void SerializeLatestFormat(
            MergeSource mergeSource,
            PlasticBinaryWriter writer)
        {
            Serialize(
                mergeSource,
                true,
                true,
                SerializeHashInfo.Options.UseBinary,
                writer);
        }


        /// <summary>
        /// includeCloakedInfo decides whether the trailing cloaked section exists at all.
        /// includeRevGuids and hashInfoSerializationOptions are handed to the conflict and
        /// tree-change serializers so their nested layouts match what the reader expects.
        /// </summary>
        internal static void Serialize(
            MergeSource mergeSource,
            bool includeCloakedInfo,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt64(mergeSource.ancestorCsetId);
            writer.WriteInt64(mergeSource.srcCsetId);
            writer.WriteInt64(mergeSource.dstCsetId);
            writer.WriteInt64(mergeSource.dstBrId);
            // MergeOptions is stored as a 32-bit unsigned value and cast straight back on read.
            writer.WriteUInt32((uint)mergeSource.mergeOptions);
            SerializedObjectManager.SerializeClientSideRepositoryInfo(
                mergeSource.repInfo,
                writer);
            // Each optional section is a bool flag, followed by its payload only when the flag is
            // true. Deserialize mirrors this sequence, so any section added or moved here must be
            // moved there too.
            writer.WriteBool(mergeSource.pendingMergeLinks != null);
            if (mergeSource.pendingMergeLinks != null)
            {
                mergeSource.pendingMergeLinks.Serialize(writer);
            }
            writer.WriteBool(mergeSource.PreviousSolvedConflicts != null);
            if (mergeSource.PreviousSolvedConflicts != null)
            {
                SerializeMergeResult.SerializeMergeConflictArray(
                    mergeSource.PreviousSolvedConflicts,
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }
            writer.WriteBool(mergeSource.wkChanges != null);
            if (mergeSource.wkChanges != null)
            {
                // repInfo must be non-null whenever wkChanges is set, because its Id is passed to
                // the node here.
                SerializedTreeChangedNode serializedChanges = new SerializedTreeChangedNode(
                    mergeSource.repInfo.Id,
                    mergeSource.wkChanges,
                    false,
                    includeRevGuids,
                    hashInfoSerializationOptions);

                serializedChanges.Serialize(writer);
            }

            // When cloaked info is excluded the record ends after the workspace changes with no
            // flag, so the reader must be told the same or it would read a flag that was never
            // written.
            if (!includeCloakedInfo)
            {
                return;
            }

            writer.WriteBool(mergeSource.CloakedInfo != null);
            if (mergeSource.CloakedInfo == null)
            {
                return;
            }
            SerializeMergeCloakedInfo(mergeSource.CloakedInfo, writer);
        }


        internal static MergeSource DeserializeLatestFormat(
            PlasticBinaryReader reader)
        {
            return Deserialize(
                true,
                true,
                SerializeHashInfo.Options.UseBinary,
                reader);
        }


        internal static MergeSource Deserialize(
            bool inclueCloakedInfo,
           bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            MergeSource mergeSource = new MergeSource();
            mergeSource.ancestorCsetId = reader.ReadInt64();
            mergeSource.srcCsetId = reader.ReadInt64();
            mergeSource.dstCsetId = reader.ReadInt64();
            mergeSource.dstBrId = reader.ReadInt64();
            mergeSource.mergeOptions = (MergeOptions)reader.ReadUInt32();
            mergeSource.repInfo = SerializedObjectManager.DeserializeClientSideRepositoryInfo(reader);
            // When the flag is false the field keeps the value the new MergeSource starts with.
            bool nullFlag = reader.ReadBoolean();
            if (nullFlag)
            {
                SerializedPendingMergeLinks pendingLinks = new SerializedPendingMergeLinks(null);
                pendingLinks.Deserialize(reader);
                mergeSource.pendingMergeLinks = pendingLinks;
            }

            nullFlag = reader.ReadBoolean();
            if (nullFlag)
            {
                mergeSource.PreviousSolvedConflicts = SerializeMergeResult.DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader);
            }

            bool hasWkChanges = reader.ReadBoolean();
            if (hasWkChanges)
            {
                // The node is created empty, with an invalid repository id and no data, and filled
                // by Deserialize. Only its Data is kept afterwards.
                SerializedTreeChangedNode wkChanged = new SerializedTreeChangedNode(
                    RepId.Invalid,
                    null,
                    false,
                    includeRevGuids,
                    hashInfoSerializationOptions);
                wkChanged.Deserialize(reader);
                mergeSource.wkChanges = wkChanged.Data;
            }

            if (!inclueCloakedInfo)
            {
                return mergeSource;
            }

            nullFlag = reader.ReadBoolean();
            if (nullFlag)
            {
                mergeSource.CloakedInfo = DeserializeMergeCloakedInfo(reader);
            }

            return mergeSource;
        }


        /// <summary>
        /// Writes the rule count, then each rule, then one byte of options, then the mount path.
        /// Null CloakedRules is written as a count of 0, so it reads back as an empty list, not
        /// null.
        /// </summary>
        internal static void SerializeMergeCloakedInfo(MergeCloakedInfo cloakedInfo, PlasticBinaryWriter writer)
        {
            if (cloakedInfo.CloakedRules != null)
            {
                writer.WriteInt32(cloakedInfo.CloakedRules.Count);

                foreach (string ignargs in cloakedInfo.CloakedRules)
                {
                    writer.WriteString(ignargs);
                }
            }
            else
            {
                writer.WriteInt32(0);
            }

            // Only the low byte of Options is stored, so only values that fit in a byte survive a
            // round trip.
            writer.WriteByte((byte)cloakedInfo.Options);

            writer.WriteString(cloakedInfo.MountPath);
        }


        internal static MergeCloakedInfo DeserializeMergeCloakedInfo(PlasticBinaryReader reader)
        {
            MergeCloakedInfo cloakedInfo = new MergeCloakedInfo();
            int count = reader.ReadInt32();
            // The count serves both as the list's initial capacity and as the loop bound.
            cloakedInfo.CloakedRules = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                cloakedInfo.CloakedRules.Add(reader.ReadString());
            }

            cloakedInfo.Options = (CloakedOptions)reader.ReadByte();

            cloakedInfo.MountPath = reader.ReadString();

            return cloakedInfo;
        }
    }
}
