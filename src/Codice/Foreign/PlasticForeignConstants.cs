/*
 * Result and report types for a sync run. SyncResult counts objects, branches and changesets in
 * each direction, and SyncReport records what was skipped. Skipped changesets and branches are
 * flat lists of key and reason. Skipped changes are grouped by changeset id, with one
 * SkippedChanges entry per id holding each path and reason.
 */
using System.Collections.Generic;
using System.Linq;

namespace Codice.Foreign
{
    public class SyncResult
    {
        public long Objects;
        public long Branches;
        public long PulledChangesets;
        public long PushedChangesets;
        public readonly List<string> ConflictBranches = new List<string>();
        public PushResult PushResult;

        /// <summary>
        /// Sums both directions, so 3 pulled and 2 pushed give 5.
        /// </summary>
        public long TotalChangesets { get { return PulledChangesets + PushedChangesets; } }
    }

    public class SyncReport
    {
        public class SkippedChanges
        {
            public readonly string Key;
            public readonly List<SkipEntry> Changes = new List<SkipEntry>();

            public SkippedChanges(string key)
            {
                Key = key;
            }
        }

        public class SkipEntry
        {
            public readonly string Key;
            public readonly string Reason;

            public SkipEntry(string key, string reason)
            {
                Key = key;
                Reason = reason;
            }
        }

        public readonly List<SkipEntry> SkippedChangesets = new List<SkipEntry>();
        public readonly List<SkipEntry> SkippedBranches = new List<SkipEntry>();
        readonly Dictionary<string, SkippedChanges> mSkippedChanges = new Dictionary<string, SkippedChanges>();

        public List<SkippedChanges> GetSkippedChanges()
        {
            // Keys are ids stored as strings and sorted with the default string comparer, so "10"
            // sorts before "9".
            return mSkippedChanges.Values.OrderBy(c => c.Key).ToList();
        }

        public int GetSkippedChangesCount()
        {
            return mSkippedChanges.Count;
        }

        public bool IsEmpty()
        {
            // Skipped branches are not counted here.
            return SkippedChangesets.Count == 0 && mSkippedChanges.Count == 0;
        }

        public void AddSkippedBranch(string branch, string reason)
        {
            SkippedBranches.Add(new SkipEntry(branch, reason));
        }

        public void AddSkippedChangeset(int id, string reason)
        {
            SkippedChangesets.Add(new SkipEntry(id.ToString(), reason));
        }

        public void AddSkippedChange(int changesetId, string path, string reason)
        {
            string key = changesetId.ToString();

            // The first change for an id creates its group and later ones append to it, so
            // repeated paths are kept.
            if (!mSkippedChanges.TryGetValue(key, out SkippedChanges changes))
            {
                changes = new SkippedChanges(key);
                mSkippedChanges.Add(key, changes);
            }

            changes.Changes.Add(new SkipEntry(path, reason));
        }
    }
}
