/*
 * Row filters that test branch fields directly: an exact guid, a guid set, an id set and a
 * timestamp interval. Each keeps its target values from construction, and Matches only reads the
 * current row.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByBranchGuid : IFindCondition<BranchRow>
    {
        internal FindByBranchGuid(Guid guid)
        {
            // Kept as the 16-byte array form so it can be compared byte by byte with the row's
            // Guid bytes.
            mTargetGuid = guid.ToByteArray();
        }

        unsafe bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            // fixed pins current.Guid so p can index it; the loop checks the row's first 16 bytes
            // and stops at the first difference.
            fixed (byte* p = current.Guid)
            {
                for (int i = 0; i < mTargetGuid.Length; i++)
                {
                    if (mTargetGuid[i] != p[i])
                        return false;
                }
                return true;
            }
        }

        byte[] mTargetGuid;
    }

    internal class FindByBranchGuids : IFindCondition<BranchRow>
    {
        internal FindByBranchGuids(IEnumerable<Guid> guids)
            : this(new HashSet<Guid>(guids))
        {
        }

        internal FindByBranchGuids(HashSet<Guid> guids)
        {
            mTargetGuids = guids;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mTargetGuids.Contains(BranchRow.GetGuid(ref current));
        }

        HashSet<Guid> mTargetGuids;
    }

    internal class FindByBranchIds : IFindCondition<BranchRow>
    {
        /// <summary>
        /// Each long id is cast to int before storing, because lookups use the row's int Id.
        /// </summary>
        internal FindByBranchIds(IEnumerable<long> brIds)
        {
            mTargetBranchIds = new HashSet<int>();
            foreach (long brId in brIds)
            {
                mTargetBranchIds.Add((int)brId);
            }
        }

        /// <summary>
        /// Keeps the given set itself rather than building a new one.
        /// </summary>
        internal FindByBranchIds(HashSet<int> brIds)
        {
            mTargetBranchIds = brIds;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mTargetBranchIds.Contains(current.Id);
        }

        HashSet<int> mTargetBranchIds;
    }

    internal class FindByBranchDateInterval : IFindCondition<BranchRow>
    {
        /// <summary>
        /// Both bounds are inclusive: a row whose Timestamp equals start.Ticks or end.Ticks
        /// matches.
        /// </summary>
        internal FindByBranchDateInterval(DateTime start, DateTime end)
        {
            mTargetStartDate = start.Ticks;
            mTargetEndDate = end.Ticks;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return (current.Timestamp >= mTargetStartDate)
                && (current.Timestamp <= mTargetEndDate);
        }

        long mTargetStartDate;
        long mTargetEndDate;
    }
}
