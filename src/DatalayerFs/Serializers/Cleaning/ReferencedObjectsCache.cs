using System.Collections.Generic;

namespace DatalayerFs.Serializers.Cleaning
{
    /// <summary>
    /// Collects, while a repository is cleaned, the ids of the objects kept so far, so that later
    /// files only keep the rows that point to them. Items are repository objects too, so their ids
    /// go to the same set; changeset numbers are kept apart.
    /// </summary>
    public class ReferencedObjectsCache
    {
        internal void AddReferencedId(int id)
        {
            mReferencedIds.Add(id);
        }

        internal void AddReferencedItemId(int itemId)
        {
            mReferencedIds.Add(itemId);
        }

        internal void AddReferencedCsetId(int changesetId)
        {
            mReferencedChangesetIds.Add(changesetId);
        }

        internal bool IsIdReferenced(int id)
        {
            return mReferencedIds.Contains(id);
        }

        internal bool IsChangesetIdReferenced(int changesetId)
        {
            return mReferencedChangesetIds.Contains(changesetId);
        }

        readonly HashSet<int> mReferencedIds = new HashSet<int>();
        readonly HashSet<int> mReferencedChangesetIds = new HashSet<int>();
    }
}
