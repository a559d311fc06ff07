/*
 * Swaps index-coded owner SEIDs inside merge conflicts and differences for real entries of a SEID
 * array, and keeps object-to-position caches. Each owner's Data holds a decimal position, and
 * ResolveSEIDField turns it into seids[position]. The conflict and difference walkers apply that
 * to every owner they reach, recursing through composed conflicts. The static cache methods work
 * the other way: each new object gets the next short position, and GetSortedListFromCache lays the
 * objects out by those positions.
 */
using System;
using System.Collections;

using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    public class SerializationHelper
    {
        /// <summary>
        /// Both diffs are resolved before the type checks. IntermediateFileConflict is tested first
        /// and returns, so such a conflict never reaches the FileConflict branch. Recursion through
        /// Composed stops at a null conflict.
        /// </summary>
        public void ResolveSEIDFielsMergeConflict(
            MergeConflict conflict, SEID[] seids)
        {
            if (conflict == null)
                return;

            ResolveSEIDFielsDifference(conflict.SrcDiff, seids);
            ResolveSEIDFielsDifference(conflict.DstDiff, seids);

            if (conflict is IntermediateFileConflict)
            {
                IntermediateFileConflict ifConflict =
                    (IntermediateFileConflict)conflict;

                ResolveSEIDFielsMergeConflict(ifConflict.Composed, seids);

                if (ifConflict.ResultRevision == null)
                    return;

                ifConflict.ResultRevision.Owner = ResolveSEIDField(
                    ifConflict.ResultRevision.Owner, seids);
                return;
            }

            if (conflict is FileConflict)
            {
                ResolveSEIDFielsMergeConflict(
                    ((FileConflict)conflict).Composed, seids);
                return;
            }

            if (conflict is RenameResolutionConflict)
            {
                ResolveSEIDFielsDifference(
                    ((RenameResolutionConflict)conflict).DestinationRenameToApply, seids);
            }
        }

        public void ResolveSEIDFielsDifference(
            Difference diff, SEID[] seids)
        {
            // A difference without RevInfo is left untouched, including its Base and any moved
            // source.
            if (diff == null || diff.RevInfo == null)
                return;

            diff.RevInfo.Owner = ResolveSEIDField(diff.RevInfo.Owner, seids);

            if (diff.Base != null)
                diff.Base.Owner = ResolveSEIDField(diff.Base.Owner, seids);

            if (diff is DiffMoved)
            {
                DiffMoved movedDiff = (DiffMoved)diff;

                if (movedDiff.SrcRevInfo == null)
                    return;

                movedDiff.SrcRevInfo.Owner = ResolveSEIDField(
                    movedDiff.SrcRevInfo.Owner, seids);
            }
        }

        public SEID ResolveSEIDField(SEID owner, SEID[] seids)
        {
            // Owner must be non-null and its Data must parse as an int, or an exception escapes.
            // An out-of-range position, such as 5 with a four-entry array, gives null instead of
            // throwing.
            int nOldSEIDPosition = int.Parse(owner.Data);

            if (nOldSEIDPosition < 0 || nOldSEIDPosition >= seids.Length)
            {
                return null;
            }

            return seids[nOldSEIDPosition];
        }

        public RepositoryInfo ResolveRepInfoField(
            RepositoryInfo repInfo, RepositoryInfo[] repInfos)
        {
            // Uses the same position scheme as ResolveSEIDField, with the numeric repository id
            // cast to int as the index.
            int nOldPosition = (int) repInfo.Id.Id;

            if (nOldPosition < 0 || nOldPosition >= repInfos.Length)
            {
                return null;
            }

            return repInfos[nOldPosition];
        }

        public static short GetObjectIdFromCache(
            object obj,
            Hashtable cache)
        {
            // Null maps to -1 without touching the cache.
            if (obj == null) return (-1);

            if (cache.Contains(obj)) return (short)cache[obj];

            return AddObjectToCache(obj, cache);
        }

        public static short AddObjectToCache(
            object obj,
            Hashtable cache)
        {
            // The position is the count before insertion, so entries get 0, 1, 2 in insertion
            // order. For example, adding A then B yields A=0 and B=1.
            short nEntry = (short)cache.Count;

            cache[obj] = nEntry;

            return nEntry;
        }

        public object[] GetSortedListFromCache(Hashtable cache)
        {
            // Relies on the positions being exactly 0..Count-1, as AddObjectToCache produces them.
            // A cache filled any other way could leave gaps or index out of bounds.
            object[] sortedObjects = new object[cache.Count];

            foreach(object obj in cache.Keys)
            {
                short nPosition = (short)cache[obj];

                sortedObjects[nPosition] = obj;
            }

            return sortedObjects;
        }

        public void SerializeSEIDHashtable(
            Dictionary<SEID, short> SEIDCache, PlasticBinaryWriter writer)
        {
            SerializeSeids.SerializeSeidIndexCache(SEIDCache, writer);
        }
    }
}
