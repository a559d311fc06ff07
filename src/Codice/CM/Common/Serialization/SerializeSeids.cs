/*
 * Replaces SEID owners with compact Int16 indexes when writing, and turns them back into SEIDs
 * when reading. While writing, each distinct SEID gets the next index in a dictionary through
 * IndexSeid or GetOrAddSeidIndexFromCache, and objects write only that index through
 * SerializeSeidIndex. The table itself goes out afterwards through SerializeSeidIndexCache, in
 * index order. When reading, DeserializeSeidArray loads the table. DeserializeSeidFromIndex then
 * looks indexes up directly, while the Resolve methods swap placeholder owners, whose Data holds
 * an index, for the real SEID.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    // This class is used when serializing seid objects.
    internal static class SerializeSeids
    {
        /// <summary>
        /// Walks a merge conflict and resolves every owner placeholder it holds: both differences
        /// first, then the composed conflict of a file or intermediate file conflict (recursively),
        /// and the result revision owner of an intermediate conflict.
        /// </summary>
        internal static void ResolveMergeConflictSeidFields(
            MergeConflict conflict,
            SEID[] seids)
        {
            if (conflict == null)
                return;

            ResolveDifferenceSeidFields(conflict.SrcDiff, seids);
            ResolveDifferenceSeidFields(conflict.DstDiff, seids);

            if (conflict is IntermediateFileConflict interConflict)
            {
                ResolveMergeConflictSeidFields(interConflict.Composed, seids);
                if (interConflict.ResultRevision == null)
                    return;
                interConflict.ResultRevision.Owner = ResolveSeidField(
                    interConflict.ResultRevision.Owner, seids);
                return;
            }

            if (conflict is FileConflict fileConflict)
            {
                ResolveMergeConflictSeidFields(fileConflict.Composed, seids);
                return;
            }

            if (conflict is RenameResolutionConflict renameResolutionConflict)
            {
                ResolveDifferenceSeidFields(
                    renameResolutionConflict.DestinationRenameToApply, seids);
                return;
            }
        }

        internal static void ResolveDifferenceSeidFields(
            Difference diff,
            SEID[] seids)
        {
            if (diff == null || diff.RevInfo == null)
                return;

            // The revision owner, the base owner and, for DiffMoved, the source revision owner are
            // each resolved; a diff without RevInfo is left untouched.
            diff.RevInfo.Owner = ResolveSeidField(diff.RevInfo.Owner, seids);
            if (diff.Base != null)
                diff.Base.Owner = ResolveSeidField(diff.Base.Owner, seids);

            if (diff is DiffMoved)
            {
                var diffMore = (DiffMoved)diff;
                if (diffMore.SrcRevInfo == null)
                    return;
                diffMore.SrcRevInfo.Owner = ResolveSeidField(
                    diffMore.SrcRevInfo.Owner, seids);
            }
        }

        internal static SEID ResolveSeidField(SEID owner, SEID[] seids)
        {
            // The owner's Data holds the index as a decimal string. With a 5-element table, Data
            // "3" returns seids[3], while "7" or "-1" returns null.
            int index = int.Parse(owner.Data);
            if (index < 0 || index >= seids.Length)
                return null;
            return seids[index];
        }

        internal static void IndexSeid(
            SEID seid,
            Dictionary<SEID, short> seidIndexCache)
        {
            if (seid == null)
                return;

            if (seidIndexCache.ContainsKey(seid))
                return;

            AddSeidToIndex(seid, seidIndexCache);
        }

        internal static short GetOrAddSeidIndexFromCache(
            SEID seid, Dictionary<SEID, short> seidIndexCache)
        {
            // A null SEID gets -1 and is not stored, which matches UNKNOWN_ADDRESS.
            if (seid == null)
                return -1;

            if (seidIndexCache.TryGetValue(seid, out short index))
                return index;

            return AddSeidToIndex(seid, seidIndexCache);
        }

        internal static void SerializeSeidIndexCache(
            Dictionary<SEID, short> seidIndexCache,
            PlasticBinaryWriter writer)
        {
            SEID[] items = GetArrayFromIndex(seidIndexCache);

            // The layout is an Int32 count followed by each SEID in index order, so position n in
            // the stream is index n.
            writer.WriteInt32(items.Length);
            foreach (SEID item in items)
                SerializedSecurityObjectManager.SerializeSEID(item, writer);
        }

        internal static SEID[] DeserializeSeidArray(PlasticBinaryReader reader)
        {
            int elementCount = reader.ReadInt32();
            List<SEID> seids = new List<SEID>();
            for (int i = 0; i < elementCount; i++)
            {
                seids.Add(SerializedSecurityObjectManager.DeserializeSEID(reader));
            }
            return seids.ToArray();
        }

        internal static void SerializeSeidIndex(
            SEID seid,
            Dictionary<SEID, short> seidIndexCache,
            PlasticBinaryWriter writer)
        {
            if (seid == null)
            {
                writer.WriteInt16(UNKNOWN_ADDRESS);
                return;
            }

            // The SEID must already be in the cache through IndexSeid or
            // GetOrAddSeidIndexFromCache; otherwise the dictionary indexer throws
            // KeyNotFoundException.
            writer.WriteInt16(seidIndexCache[seid]);
        }

        internal static SEID DeserializeSeidFromIndex(
            SEID[] seidIndex,
            PlasticBinaryReader reader)
        {
            // Don't touch the array structure: we need the cache index.
            // Otherwise we'll break the array indirection resolution if one
            // seid is serialized as null.
            short index = reader.ReadInt16();
            // -1 stands for a null owner, and any other index outside the table also yields null
            // instead of throwing.
            if (index == UNKNOWN_ADDRESS || index < 0 || index >= seidIndex.Length)
                return null;
            return seidIndex[index];
        }

        static short AddSeidToIndex(
            SEID seid, Dictionary<SEID, short> seidIndexCache)
        {
            // Indexes are handed out as the current count, so they run 0, 1, 2 in insertion order
            // with no gaps; GetArrayFromIndex relies on this to fill every slot.
            short newIndex = (short)seidIndexCache.Count;
            seidIndexCache[seid] = newIndex;
            return newIndex;
        }

        static SEID[] GetArrayFromIndex(Dictionary<SEID, short> seidIndexCache)
        {
            SEID[] result = new SEID[seidIndexCache.Count];

            foreach (var kvp in seidIndexCache)
            {
                result[kvp.Value] = kvp.Key;
            }

            return result;
        }

        /// <summary>
        /// Written in place of an index when the SEID is null.
        /// </summary>
        const short UNKNOWN_ADDRESS = -1;
    }
}
