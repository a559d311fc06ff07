/*
 * Writes a MergeResult to a PlasticBinaryWriter and rebuilds it from a PlasticBinaryReader,
 * walking down through its merge tree, conflict arrays, difference lists and warnings. Each
 * Serialize method has a Deserialize counterpart that reads the same fields in the same order. No
 * field names, tags or flag values go into the stream, so a change to one side must be mirrored on
 * the other, and callers must pass the same includeVirtualAncestors, includeRevGuids and hash
 * options on both sides. Groups of differences and conflicts each get a fresh SEID cache. The
 * items are written first and the cache after them; on read, the table is read after the items and
 * then used to resolve their SEID fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Holds no state besides the shared logger. Each block of differences, conflicts or warnings
    /// gets its own SerializedObjectManager and SEID cache, so nothing carries over between calls.
    /// </summary>
    internal static class SerializeMergeResult
    {
        /// <summary>
        /// Writes with every optional part on: virtual ancestors, revision GUIDs and binary hash
        /// info. DeserializeLatestFormat reads this back.
        /// </summary>
        internal static void SerializeLatestFormat(MergeResult mergeResult, PlasticBinaryWriter writer)
        {
            Serialize(mergeResult, true, true, SerializeHashInfo.Options.UseBinary, writer);
        }

        /// <summary>
        /// Layout is the ancestor changeset count, then each id as Int64, then the status byte,
        /// then the merge tree block. Only when includeVirtualAncestors is true do the virtual
        /// ancestor count and records follow. The flag itself is not written, so a stream written
        /// with false must be read with false, or the reader would look for a virtual ancestor
        /// count past the end of the merge tree.
        /// </summary>
        internal static void Serialize(
            MergeResult mergeResult,
            bool includeVirtualAncestors,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            // A null ancestor array is written as count 0, so Deserialize gives back an empty
            // array rather than null.
            int ancestorCsetIdCount = 0;
            if (mergeResult.AncestorCsetIds != null)
                ancestorCsetIdCount = mergeResult.AncestorCsetIds.Length;
            writer.WriteInt32(ancestorCsetIdCount);
            for (int i = 0; i < ancestorCsetIdCount; i++)
                writer.WriteInt64(mergeResult.AncestorCsetIds[i]);

            // The status goes out as a single byte, which Deserialize casts back to
            // MergeResultStatus.
            writer.WriteByte((byte)mergeResult.ResultStatus);
            SerializeMergeTreeResult(
                mergeResult.ResultConflicts,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            // Without virtual ancestors, the stream for this result ends after the merge tree
            // block.
            if (!includeVirtualAncestors)
                return;

            // Null virtual ancestors are written as 0 and come back as an empty list.
            int virtualAncestorsCount = 0;
            if (mergeResult.VirtualAncestors != null)
                virtualAncestorsCount = mergeResult.VirtualAncestors.Count;
            writer.WriteInt32(virtualAncestorsCount);
            for (int i = 0; i < virtualAncestorsCount; i++)
                SerializeVirtualAncestor(mergeResult.VirtualAncestors[i], writer);
        }

        /// <summary>
        /// Reads exactly what SerializeLatestFormat writes, with the same fixed flags.
        /// </summary>
        internal static MergeResult DeserializeLatestFormat(PlasticBinaryReader reader)
        {
            return Deserialize(
                true, true,
                SerializeHashInfo.Options.UseBinary,
                reader);
        }

        /// <summary>
        /// Mirrors Serialize step by step. Counts go through ReadCount, so a negative ancestor or
        /// virtual ancestor count stops the read with InvalidDataException. When
        /// includeVirtualAncestors is false, VirtualAncestors is left as the new MergeResult sets
        /// it.
        /// </summary>
        internal static MergeResult Deserialize(
            bool includeVirtualAncestors,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            MergeResult result = new MergeResult();

            int ancestorCsetIdCount = ReadCount(reader);
            List<long> ancestorCsetIds = new List<long>();
            for (int i = 0; i < ancestorCsetIdCount; i++)
                ancestorCsetIds.Add(reader.ReadInt64());
            result.AncestorCsetIds = ancestorCsetIds.ToArray();

            result.ResultStatus = (MergeResultStatus)reader.ReadByte();
            result.ResultConflicts = DeserializeMergeTreeResult(
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            if (!includeVirtualAncestors)
                return result;

            int virtualAncestorsCount = ReadCount(reader);
            result.VirtualAncestors = new List<VirtualAncestor>();
            for (int i = 0; i < virtualAncestorsCount; i++)
                result.VirtualAncestors.Add(DeserializeVirtualAncestor(reader));

            return result;
        }

        /// <summary>
        /// A leading bool marks whether a tree follows, and a null tree writes only false. After
        /// true come 17 conflict arrays in a fixed order, then 13 difference lists, then the
        /// delete-delete and path-in-conflict warning blocks. DeserializeMergeTreeResult reads all
        /// of these by position, so reordering, adding or removing an entry here needs the same
        /// change there.
        /// </summary>
        static void SerializeMergeTreeResult(
            MergeTreeResult mergeTree,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            if (mergeTree == null)
            {
                writer.WriteBool(false);
                return;
            }
            writer.WriteBool(true);

            // The order of this array is the wire order. It must match the order in which
            // DeserializeMergeTreeResult passes the deserialized arrays to SetConflicts, or
            // conflicts would land in the wrong category.
            MergeConflictArray[] conflicts = {
                        mergeTree.FileConflicts,
                        mergeTree.ReadonlyXlinkConflicts,
                        mergeTree.WritableXlinkConflicts,
                        mergeTree.FilesModifiedOnSource,
                        mergeTree.DivergentMoveConflicts,
                        mergeTree.CyleMoveConflicts,
                        mergeTree.LoadedTwiceConflicts,
                        mergeTree.EvilTwins,
                        mergeTree.AddMoveConflicts,
                        mergeTree.MoveAddConflicts,
                        mergeTree.ChangeDeleteConflicts,
                        mergeTree.MoveDeleteConflicts,
                        mergeTree.DeleteChangeConflicts,
                        mergeTree.DeleteMoveConflicts,
                        mergeTree.MovedEvilTwins,
                        mergeTree.MoveSourceDeleteConflicts,
                        mergeTree.DeleteMoveSourceConflicts };

            // Each array becomes its own self-contained block with its own count and SEID table.
            SerializeMergeConflictArrays(conflicts, includeRevGuids, hashInfoSerializationOptions, writer);

            // The difference lists follow in this fixed order, which DeserializeMergeTreeResult
            // repeats. A null or empty list costs a single 0.
            SerializeDifferenceList(
                mergeTree.DiscardedMovesWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);
            SerializeDifferenceList(
                mergeTree.DiscardedDeletesWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);
            SerializeDifferenceList(
                mergeTree.DiscardedAddsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);
            SerializeDifferenceList(
                mergeTree.DiscardedChangedsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.AddsToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);
            SerializeDifferenceList(
                mergeTree.MovesToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);
            SerializeDifferenceList(
                mergeTree.DeletesToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.DiscardedFSProtectionsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.DestinationMoves,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);
            SerializeDifferenceList(
                mergeTree.SourceMoves,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.FSProtectionsToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            SerializeDifferenceList(
                mergeTree.AddDependencies,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);
            SerializeDifferenceList(
                mergeTree.MoveDependencies,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            // Written as a count followed by one block per warning. Elements are cast to
            // DeleteDeleteWarning, so an entry of another type throws InvalidCastException here.
            writer.WriteInt32(mergeTree.DeleteDeleteWarnings.Count);
            for (int i = 0; i < mergeTree.DeleteDeleteWarnings.Count; i++)
            {
                SerializeDeleteDeleteWarning(
                    (DeleteDeleteWarning)mergeTree.DeleteDeleteWarnings[i],
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }

            // Same count-then-blocks pattern, with each element cast to PathInConflictWarning.
            writer.WriteInt32(mergeTree.PathInConflicWarnings.Count);
            for (int i = 0; i < mergeTree.PathInConflicWarnings.Count; i++)
            {
                SerializePathInConflictWarning(
                    (PathInConflictWarning)mergeTree.PathInConflicWarnings[i],
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }
        }

        /// <summary>
        /// Writes the arrays in the order given. No array count is written, so the reader must know
        /// how many arrays to expect.
        /// </summary>
        static void SerializeMergeConflictArrays(
            MergeConflictArray[] arrays,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            foreach (MergeConflictArray array in arrays)
            {
                SerializeMergeConflictArray(
                    array,
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }
        }

        /// <summary>
        /// Returns null when the leading bool is false, matching a null tree on write. C# evaluates
        /// the SetConflicts arguments left to right, so the 17 reads consume the arrays in the
        /// order they were written. The difference lists are appended into the lists the new
        /// MergeTreeResult already holds rather than assigned to it.
        /// </summary>
        static MergeTreeResult DeserializeMergeTreeResult(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            MergeTreeResult result = new MergeTreeResult();

            result.SetConflicts(
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader),
                DeserializeMergeConflictArray(
                    includeRevGuids, hashInfoSerializationOptions, reader)
                );

            DeserializeDifferenceList(
                result.DiscardedMovesWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);
            DeserializeDifferenceList(
                result.DiscardedDeletesWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);
            DeserializeDifferenceList(
                result.DiscardedAddsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);
            DeserializeDifferenceList(
                result.DiscardedChangedsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.AddsToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);
            DeserializeDifferenceList(
                result.MovesToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);
            DeserializeDifferenceList(
                result.DeletesToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.DiscardedFSProtectionsWarnings,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.DestinationMoves,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);
            DeserializeDifferenceList(
                result.SourceMoves,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.FSProtectionsToApply,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            DeserializeDifferenceList(
                result.AddDependencies,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);
            DeserializeDifferenceList(
                result.MoveDependencies,
                includeRevGuids,
                hashInfoSerializationOptions,
                reader);

            // Each warning is read as a self-contained block with its own SEID table, in the order
            // SerializeMergeTreeResult wrote them.
            int deleteDeleteWarningCount = reader.ReadInt32();
            for (int i = 0; i < deleteDeleteWarningCount; i++)
            {
                result.DeleteDeleteWarnings.Add(
                    DeserializeDeleteDeleteWarning(
                        includeRevGuids,
                        hashInfoSerializationOptions,
                        reader));
            }

            int pathInConflictWarningCount = reader.ReadInt32();
            for (int i = 0; i < pathInConflictWarningCount; i++)
            {
                result.PathInConflicWarnings.Add(
                    DeserializePathInConflictWarning(
                        includeRevGuids,
                        hashInfoSerializationOptions,
                        reader));
            }

            return result;
        }

        /// <summary>
        /// Writes four Int64 values (Id, source changeset, destination changeset, used ancestor),
        /// then the Bases count and each base as Int64. DeserializeVirtualAncestor reads them in
        /// the same order.
        /// </summary>
        static void SerializeVirtualAncestor(VirtualAncestor virtualAncestor, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(virtualAncestor.Id);
            writer.WriteInt64(virtualAncestor.SrcChangeset);
            writer.WriteInt64(virtualAncestor.DstChangeset);
            writer.WriteInt64(virtualAncestor.UsedAncestor);

            writer.WriteInt32(virtualAncestor.Bases.Length);
            for (int i = 0; i < virtualAncestor.Bases.Length; i++)
                writer.WriteInt64(virtualAncestor.Bases[i]);
        }

        /// <summary>
        /// Bases comes back as a non-null array, which is empty when the count is 0.
        /// </summary>
        static VirtualAncestor DeserializeVirtualAncestor(PlasticBinaryReader reader)
        {
            VirtualAncestor result = new VirtualAncestor();
            result.Id = reader.ReadInt64();
            result.SrcChangeset = reader.ReadInt64();
            result.DstChangeset = reader.ReadInt64();
            result.UsedAncestor = reader.ReadInt64();

            int basesCount = ReadCount(reader);
            List<long> bases = new List<long>();
            for (int i = 0; i < basesCount; i++)
                bases.Add(reader.ReadInt64());
            result.Bases = bases.ToArray();

            return result;
        }

        /// <summary>
        /// Shared guard for element counts. A negative value such as -5 throws InvalidDataException
        /// with "Invalid element count: -5" instead of silently reading nothing. Zero is allowed.
        /// </summary>
        private static int ReadCount(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0)
                throw new InvalidDataException("Invalid element count: " + count);
            return count;
        }

        /// <summary>
        /// Block layout is the count, then each difference, then the SEID index cache. Null and
        /// empty lists both become a lone 0 with no cache, and DeserializeDifferenceList returns
        /// right after reading that 0, so the two sides stay aligned.
        /// </summary>
        internal static void SerializeDifferenceList<T>(
            List<T> differences,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer) where T : Merge.Difference
        {
            if (differences == null || differences.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            // TickCount is used only for the elapsed-time log line at the end.
            int serializationStartTime = System.Environment.TickCount;

            writer.WriteInt32(differences.Count);

            // The cache is passed to the object manager during the loop and written only after it,
            // so it holds whatever entries the differences added.
            Dictionary<SEID, short> seidCache = new Dictionary<SEID, short>();
            SerializedObjectManager objectManager = new SerializedObjectManager(
                seidCache, true, true);

            foreach (T diff in differences)
                objectManager.SerializeDifference(
                    diff, includeRevGuids, hashInfoSerializationOptions, writer);

            SerializeSeids.SerializeSeidIndexCache(seidCache, writer);

            mLog.InfoFormat(
                "Serialized {0} Differences in {1} ms.",
                differences.Count, System.Environment.TickCount - serializationStartTime);
        }

        /// <summary>
        /// Appends into the caller's list instead of returning a new one, so any items already in
        /// it are kept. The resolve loop walks the whole list, so those earlier items are also
        /// passed to ResolveDifferenceSeidFields. A null reader leaves the list untouched and reads
        /// nothing.
        /// </summary>
        internal static void DeserializeDifferenceList<T>(
            List<T> differences,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader) where T : Merge.Difference
        {
            if (reader == null)
                return;

            int deserializationStartTime = System.Environment.TickCount;

            int differenceCount = reader.ReadInt32();
            if (differenceCount == 0)
                return;

            // Reading passes no cache. SEID fields are resolved afterwards from the table that
            // follows the items.
            SerializedObjectManager objectManager = new SerializedObjectManager(
                null, true, true);

            for (int i = 0; i < differenceCount; i++)
                differences.Add((T)objectManager.DeserializeDifference(
                    includeRevGuids, hashInfoSerializationOptions, reader));

            // The table sits after all the differences in the stream, so it can only be read once
            // the loop has consumed every difference.
            SEID[] seidTable = SerializeSeids.DeserializeSeidArray(reader);

            foreach (T difference in differences)
            {
                Difference diff = (Difference)difference;
                SerializeSeids.ResolveDifferenceSeidFields(diff, seidTable);
            }

            mLog.InfoFormat(
                "Deserialized {0} Differences in {1} ms.",
                differences.Count, System.Environment.TickCount - deserializationStartTime);
        }

        /// <summary>
        /// Uses the same fixed flags as SerializeLatestFormat, for a single conflict array.
        /// </summary>
        internal static void SerializeMergeConflictArrayLatestFormat(
            MergeConflictArray mergeConflictArray,
            PlasticBinaryWriter writer)
        {
            SerializeMergeConflictArray(
                mergeConflictArray,
                true,
                SerializeHashInfo.Options.UseBinary,
                writer);
        }

        /// <summary>
        /// Uses the same block layout as SerializeDifferenceList: count, conflicts, then the SEID
        /// cache. A null or empty Data writes just 0 and no cache.
        /// </summary>
        internal static void SerializeMergeConflictArray(
            MergeConflictArray mergeConflictArray,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            ArrayList mergeConflicts = mergeConflictArray.Data;
            if (mergeConflicts == null || mergeConflicts.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            int serializationStartTime = System.Environment.TickCount;

            writer.WriteInt32(mergeConflicts.Count);

            Dictionary<SEID, short> seidCache = new Dictionary<SEID, short>();
            SerializedObjectManager objectManager = new SerializedObjectManager(
                seidCache, true, true);

            // Each element of the untyped ArrayList is cast to MergeConflict by the foreach.
            foreach (MergeConflict mergeConflict in mergeConflicts)
                objectManager.SerializeMergeConflict(
                    mergeConflict, includeRevGuids, hashInfoSerializationOptions, writer);

            SerializeSeids.SerializeSeidIndexCache(seidCache, writer);

            mLog.InfoFormat(
                "MergeConflictArray[{0}] serialized in {1} ms.",
                mergeConflicts.Count, System.Environment.TickCount - serializationStartTime);
        }

        internal static MergeConflictArray DeserializeMergeConflictArrayLatestFormat(
            PlasticBinaryReader reader)
        {
            return DeserializeMergeConflictArray(
                true,
                SerializeHashInfo.Options.UseBinary,
                reader);
        }

        /// <summary>
        /// A null reader yields an empty array rather than null. ReadCount rejects negative counts.
        /// A zero count returns before any SEID table is read, which matches the writer, since it
        /// writes no table for an empty array.
        /// </summary>
        internal static MergeConflictArray DeserializeMergeConflictArray(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            if (reader == null)
            {
                ArrayList empty = new ArrayList();
                return new MergeConflictArray(empty);
            }

            int deserializationStartTime = System.Environment.TickCount;

            int mergeConflictsCount = ReadCount(reader);
            ArrayList mergeConflicts = new ArrayList();

            if (mergeConflictsCount == 0)
                return new MergeConflictArray(mergeConflicts);

            SerializedObjectManager objectManager = new SerializedObjectManager(
                null, true, true);

            for (int i = 0; i < mergeConflictsCount; i++)
                mergeConflicts.Add(objectManager.DeserializeMergeConflict(
                    includeRevGuids, hashInfoSerializationOptions, reader));

            SEID[] seidTable = SerializeSeids.DeserializeSeidArray(reader);

            // Resolution can only happen after the table is read, because the conflicts were
            // deserialized without a cache.
            foreach (MergeConflict mergeConflict in mergeConflicts)
                SerializeSeids.ResolveMergeConflictSeidFields(mergeConflict, seidTable);

            mLog.InfoFormat(
                "MergeConflictArray[{0}] deserialized in {1} ms.",
                mergeConflicts.Count, System.Environment.TickCount - deserializationStartTime);

            return new MergeConflictArray(mergeConflicts);
        }

        /// <summary>
        /// Each warning is its own block: the source delete, the destination delete, then a SEID
        /// cache shared by just these two differences.
        /// </summary>
        static void SerializeDeleteDeleteWarning(
            DeleteDeleteWarning warning,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidCache = new Dictionary<SEID, short>();
            SerializedObjectManager objectManager = new SerializedObjectManager(
                seidCache, true, true);

            objectManager.SerializeDifference(
                warning.SrcDelete, includeRevGuids, hashInfoSerializationOptions, writer);
            objectManager.SerializeDifference(
                warning.DstDelete, includeRevGuids, hashInfoSerializationOptions, writer);

            SerializeSeids.SerializeSeidIndexCache(seidCache, writer);
        }

        /// <summary>
        /// Both differences are cast to DiffChanged, so a difference that deserializes as another
        /// type throws InvalidCastException here. Both are resolved against the one table written
        /// after them.
        /// </summary>
        static DeleteDeleteWarning DeserializeDeleteDeleteWarning(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            SerializedObjectManager objectManager = new SerializedObjectManager(
                null, true, true);

            DiffChanged src = (DiffChanged)objectManager.DeserializeDifference(
                includeRevGuids, hashInfoSerializationOptions, reader);
            DiffChanged dst = (DiffChanged)objectManager.DeserializeDifference(
                includeRevGuids, hashInfoSerializationOptions, reader);

            SEID[] seidTable = SerializeSeids.DeserializeSeidArray(reader);

            SerializeSeids.ResolveDifferenceSeidFields(src, seidTable);
            SerializeSeids.ResolveDifferenceSeidFields(dst, seidTable);

            return new DeleteDeleteWarning(src, dst);
        }

        /// <summary>
        /// Layout is the difference, its SEID cache, then NewName and IsApplyOperation. Because the
        /// string and bool come after the cache, the reader must read the table before them.
        /// </summary>
        static void SerializePathInConflictWarning(
            PathInConflictWarning warning,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidCache = new Dictionary<SEID, short>();
            SerializedObjectManager objectManager = new SerializedObjectManager(
                seidCache, true, true);

            objectManager.SerializeDifference(
                warning.Diff, includeRevGuids, hashInfoSerializationOptions, writer);

            SerializeSeids.SerializeSeidIndexCache(seidCache, writer);

            writer.WriteString(warning.NewName);
            writer.WriteBool(warning.IsApplyOperation);
        }

        /// <summary>
        /// Reads the fields in the same order, resolving the difference's SEIDs before reading the
        /// name and the flag.
        /// </summary>
        static PathInConflictWarning DeserializePathInConflictWarning(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            SerializedObjectManager objectManager = new SerializedObjectManager(
                null, true, true);

            Difference diff = (Difference)objectManager.DeserializeDifference(
                includeRevGuids, hashInfoSerializationOptions, reader);

            SEID[] seidTable = SerializeSeids.DeserializeSeidArray(reader);

            SerializeSeids.ResolveDifferenceSeidFields(diff, seidTable);

            string newName = reader.ReadString();
            bool isApplyOperation = reader.ReadBoolean();

            return new PathInConflictWarning(diff, newName, isApplyOperation);
        }

        /// <summary>
        /// Logger named "Serialization", used only for the per-block timing info messages.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Serialization");
    }
}
