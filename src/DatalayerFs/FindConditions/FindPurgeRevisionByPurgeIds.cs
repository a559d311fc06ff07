/*
 * Filters purge revision rows by purge id, sometimes combined with the row's IsPurged flag. The
 * row holds its purge id as raw bytes, so each Matches pins that field. It then either decodes the
 * id with ReadGuid.FromRowField for a set or dictionary lookup, or compares the 16 bytes directly
 * against a Guid converted once with ToByteArray.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindPurgeRevisionByPurgeIds : IFindCondition<PurgeRevisionRow>
    {
        internal FindPurgeRevisionByPurgeIds(HashSet<Guid> purgeIds)
        {
            mPurgeIdsToLookFor = purgeIds;
        }

        unsafe bool IFindCondition<PurgeRevisionRow>.Matches(ref PurgeRevisionRow row)
        {
            Guid purgeId;

            fixed (byte* purgeIdBytes = row.PurgeId)
            {
                purgeId = ReadGuid.FromRowField(purgeIdBytes);
            }

            return mPurgeIdsToLookFor.Contains(purgeId);
        }

        private readonly HashSet<Guid> mPurgeIdsToLookFor;
    }

    internal class FindPurgeRevisionByPurgeIdsAndPurged : IFindCondition<PurgeRevisionRow>
    {
        internal FindPurgeRevisionByPurgeIdsAndPurged(HashSet<Guid> purgeIds)
        {
            mPurgeIdsToLookFor = purgeIds;
        }

        unsafe bool IFindCondition<PurgeRevisionRow>.Matches(ref PurgeRevisionRow row)
        {
            // Rejects unpurged rows before decoding the id, so the pinned read and hash lookup run
            // only for purged rows.
            if (!row.IsPurged)
                return false;

            Guid purgeId;

            fixed (byte* purgeIdBytes = row.PurgeId)
            {
                purgeId = ReadGuid.FromRowField(purgeIdBytes);
            }

            return mPurgeIdsToLookFor.Contains(purgeId);
        }

        private readonly HashSet<Guid> mPurgeIdsToLookFor;
    }

    internal class FindPurgeRevisionByPurgeIdAndIsPurged : IFindCondition<PurgeRevisionRow>
    {
        internal FindPurgeRevisionByPurgeIdAndIsPurged(Guid purgeId, bool bIsPurged)
        {
            mbIsPurged = bIsPurged;
            mPurgeIdByteArrayToLookFor = purgeId.ToByteArray();
        }

        unsafe bool IFindCondition<PurgeRevisionRow>.Matches(ref PurgeRevisionRow row)
        {
            // Rows must carry exactly the requested flag, so passing false finds the revisions of
            // that purge not yet purged.
            if (!row.IsPurged.Equals(mbIsPurged))
                return false;

            fixed (byte* purgeIdBytes = row.PurgeId)
            {
                return new ReadOnlySpan<byte>(mPurgeIdByteArrayToLookFor)
                    .SequenceEqual(new ReadOnlySpan<byte>(purgeIdBytes, 16));
            }
        }

        private readonly bool mbIsPurged;
        private readonly byte[] mPurgeIdByteArrayToLookFor;
    }

    internal class FindPurgeRevisionByCompleteAndIncompletePurgeIds : IFindCondition<PurgeRevisionRow>
    {
        internal FindPurgeRevisionByCompleteAndIncompletePurgeIds(Dictionary<Guid, bool> isCompletedByPurgeId)
        {
            mIsCompletedByPurgeId = isCompletedByPurgeId;
        }

        unsafe bool IFindCondition<PurgeRevisionRow>.Matches(ref PurgeRevisionRow row)
        {
            Guid purgeId;
            fixed (byte* purgeIdBytes = row.PurgeId)
            {
                purgeId = ReadGuid.FromRowField(purgeIdBytes);
            }

            if (!mIsCompletedByPurgeId.TryGetValue(purgeId, out bool completed))
                return false;

            // An incomplete purge keeps all its rows, and a completed one keeps only purged rows.
            // For example, with {A: true, B: false}, an unpurged row of A is dropped, an unpurged
            // row of B is kept, and a row of any other purge id was already dropped at the lookup
            // above.
            return !completed || row.IsPurged == true;
        }

        private readonly Dictionary<Guid, bool> mIsCompletedByPurgeId;
    }
}
