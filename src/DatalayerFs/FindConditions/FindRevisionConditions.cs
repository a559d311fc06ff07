/*
 * Defines the per-row tests used when scanning revision rows. The simple tests compare Id, ItemId,
 * ChangesetId, Guid, ParentId or Size against fixed values or predicates, and several of them
 * treat a negative ChangesetId as a separate, shelve-side case. The static builders instead read
 * data once, when the condition is built: the changesets of a branch, the children revisions, or
 * the blob index keys. They reduce that data to a set of integer ids and return a set-membership
 * condition, so each row later costs one hash lookup.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using DatalayerFs.Serializers;
using DatalayerFs.Caches;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Exact match on revision Id; unlike the item and changeset tests, it places no limit on the
    /// sign of ChangesetId.
    /// </summary>
    public class FindByRevisionId : IFindCondition<RevisionRow>
    {
        public FindByRevisionId(int revId)
        {
            mTargetRevId = revId;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mTargetRevId == current.Id;
        }

        int mTargetRevId;
    }

    internal class FindByRevisionGuid : IFindCondition<RevisionRow>
    {
        internal FindByRevisionGuid(System.Guid guid)
        {
            // The target is kept as a byte array, so each row can be compared byte by byte without
            // building a Guid from it.
            mTargetGuid = guid.ToByteArray();
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            unsafe
            {
                // Pinning the row's Guid field gives a pointer for indexed reads; the loop reads
                // mTargetGuid.Length bytes through it and returns false at the first difference.
                fixed (byte* ptr = current.Guid)
                {
                    byte* curGuidPtr = ptr;

                    for (int i = 0; i < mTargetGuid.Length; ++i)
                    {
                        if (curGuidPtr[i] != mTargetGuid[i])
                            return false;
                    }
                }
                return true;
            }
        }

        byte[] mTargetGuid;
    }

    internal class FindByRevisionItemId : IFindCondition<RevisionRow>
    {
        /// <summary>
        /// With bIncludeShelves false, rows with a negative ChangesetId are rejected before the
        /// item check; with true, they are tested on ItemId alone.
        /// </summary>
        internal FindByRevisionItemId(int itemId, bool bIncludeShelves)
        {
            mTargetItemId = itemId;
            mbIncludeShelves = bIncludeShelves;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            if (!mbIncludeShelves && current.ChangesetId < 0)
                return false;

            return current.ItemId == mTargetItemId;
        }

        int mTargetItemId;
        bool mbIncludeShelves;
    }

    internal class FindByRevisionItemAndChangesetId : IFindCondition<RevisionRow>
    {
        internal FindByRevisionItemAndChangesetId(int itemId, int changesetId)
        {
            mTargetItemId = itemId;
            mTargetChangesetId = changesetId;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // There is no sign check, so passing a negative changesetId matches rows that hold
            // exactly that negative value.
            return current.ItemId == mTargetItemId && current.ChangesetId == mTargetChangesetId;
        }

        int mTargetItemId;
        int mTargetChangesetId;
    }

    /// <summary>
    /// Accepts only rows with ChangesetId &gt;= 0; RevisionFindConditionBuilder adds it as a global
    /// condition when the query names neither a changeset nor a shelve.
    /// </summary>
    internal class FindByRevisionNotInShelve : IFindCondition<RevisionRow>
    {
        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return current.ChangesetId >= 0;
        }
    }

    internal static class FindByRevisionBranch
    {
        /// <summary>
        /// Resolves the branch predicate against changesets rather than revisions. It reads the
        /// repository changesets file once, with the branch-id condition extended by
        /// AddCompletedCsetCondition, collects the ChangesetId of each row read, and returns a
        /// condition that matches revisions by those ids. Example: if changesets 7 and 9 are read,
        /// a revision with ChangesetId 9 matches and one with 8 does not.
        /// </summary>
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            System.Func<int, bool> brIdCondition,
            StorageFiles storageFiles)
        {
            FindByChangesetBranchIdCondition branchIdCondition =
                new FindByChangesetBranchIdCondition(brIdCondition);

            IFindCondition<ChangesetRow> completedBranchCondition =
                ChangesetFindConditionBuilder.AddCompletedCsetCondition(
                    branchIdCondition);

            System.Collections.Generic.IList<ChangesetRow> brCsets =
                DatalayerFs.Serializers.ChangesetReader.Read(
                    completedBranchCondition,
                    storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return new FindByRevisionChangesetIds(GetChangesets(brCsets));
        }

        /// <summary>
        /// Duplicate ids collapse into one entry in the set, and an empty list gives an empty set.
        /// </summary>
        static System.Collections.Generic.HashSet<int> GetChangesets(
            System.Collections.Generic.IList<ChangesetRow> brCsets)
        {
            System.Collections.Generic.HashSet<int> result =
                new System.Collections.Generic.HashSet<int>();

            foreach (ChangesetRow csetRow in brCsets)
            {
                result.Add(csetRow.ChangesetId);
            }
            return result;
        }
    }

    internal class FindByRevisionChangesetIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionChangesetIdCondition(System.Func<int, bool> csetIdCondition)
        {
            mCsetIdCondition = csetIdCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // The predicate runs before the sign check, so it also sees negative ids, but any row
            // with ChangesetId below 0 is rejected in the end.
            return mCsetIdCondition(current.ChangesetId) && current.ChangesetId >= 0;
        }

        System.Func<int, bool> mCsetIdCondition;
    }

    internal class FindByRevisionShelveIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionShelveIdCondition(System.Func<int, bool> csetIdCondition)
        {
            mCsetIdCondition = csetIdCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // The sign is flipped before the predicate runs, so a row with ChangesetId -5 is
            // tested as 5. Rows at -1 or above never match, even when the predicate would accept
            // their negated value.
            return mCsetIdCondition(-current.ChangesetId) && current.ChangesetId < -1;
        }

        System.Func<int, bool> mCsetIdCondition;
    }

    internal static class FindReturnRevisionParent
    {
        /// <summary>
        /// Reads every revision that matches childrenCondition from the repository revisions data
        /// file, gathers their ParentId values and returns a condition matching the revisions with
        /// those ids, so a second scan yields the parents. Children that share a parent add it only
        /// once.
        /// </summary>
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            IFindCondition<RevisionRow> childrenCondition,
            StorageFiles storageFiles)
        {
            System.Collections.Generic.List<RevisionRow> childrenRevs =
                DatalayerFs.Serializers.RevisionReader.Read(
                    childrenCondition,
                    storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            System.Collections.Generic.HashSet<int> parentRevIds =
                GetParentRevIds(childrenRevs);

            return new FindByRevisionIds(parentRevIds);
        }

        static System.Collections.Generic.HashSet<int> GetParentRevIds(
            System.Collections.Generic.List<RevisionRow> childrenRevs)
        {
            System.Collections.Generic.HashSet<int> result =
                new System.Collections.Generic.HashSet<int>();

            foreach (RevisionRow childRev in childrenRevs)
            {
                result.Add(childRev.ParentId);
            }
            return result;
        }
    }

    internal class FindByRevisionIds : IFindCondition<RevisionRow>
    {
        internal FindByRevisionIds(System.Collections.Generic.HashSet<int> revIds)
        {
            mTargetRevsIds = revIds;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // Set lookup on Id; an empty set matches no row.
            return mTargetRevsIds.Contains(current.Id);
        }

        System.Collections.Generic.HashSet<int> mTargetRevsIds;
    }

    internal class FindByRevisionParentIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionParentIdCondition(System.Func<int, bool> parentIdCondition)
        {
            mParentIdCondition = parentIdCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // ParentId goes to the predicate as it is, with no filtering on ChangesetId.
            return mParentIdCondition(current.ParentId);
        }

        System.Func<int, bool> mParentIdCondition;
    }

    internal class FindByRevisionSizeCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionSizeCondition(System.Func<long, bool> sizeCondition)
        {
            mSizeCondition = sizeCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // Size is a long, so the builder supplies this predicate through BuildLongCondition.
            return mSizeCondition(current.Size);
        }

        System.Func<long, bool> mSizeCondition;
    }

    internal static class FindByRevisionArchivedCondition
    {
        /// <summary>
        /// Treats a revision as archived when the repository's blob index cache holds a key of type
        /// enExternal whose objId, narrowed to int, equals the revision Id. archivedCondition is
        /// called only once, with true. If it accepts true, the id set is returned as it is;
        /// otherwise the set is wrapped in NegatedCondition. Example: for "archived = false",
        /// archivedCondition(true) is false, so the negated set is used.
        /// </summary>
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            System.Func<bool, bool> archivedCondition,
            BlobIndexCache blobIndexCache)
        {
            System.Collections.Generic.IList<DataRequest> allKeys =
                blobIndexCache.GetRepositoryCache(orgId, repId).GetAllKeys();

            System.Collections.Generic.HashSet<int> revIds =
                new System.Collections.Generic.HashSet<int>();

            foreach (DataRequest request in allKeys)
            {
                if (request.type == EnumDataType.enExternal)
                    revIds.Add((int)request.objId);
            }

            FindByRevisionIds findByRevisionIds = new FindByRevisionIds(revIds);

            if (archivedCondition(true))
                return findByRevisionIds;

            return new NegatedCondition<RevisionRow>(findByRevisionIds);
        }
    }
}
