/*
 * Wraps a Difference with its mount point and optional merge data, and lets callers ask whether
 * any diff in a list has related merges.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands
{
    public class ClientDiff
    {
        public ClientDiff(
            MountPointWithPath mount,
            Difference diff,
            ItemDiffMerge itemMerge)
        {
            Mount = mount;
            Diff = diff;
            ItemMerge = itemMerge;
        }

        /// <summary>
        /// A null ItemMerge or a null Merges list counts as no merges instead of throwing.
        /// </summary>
        public bool HasRelatedMerges()
        {
            return (ItemMerge != null &&
                ItemMerge.Merges != null &&
                ItemMerge.Merges.Count > 0);
        }

        public MountPointWithPath Mount;
        public Difference Diff;
        public ItemDiffMerge ItemMerge;
    }

    public static class ClientDiffList
    {
        /// <summary>
        /// Returns on the first diff with related merges; an empty list yields false.
        /// </summary>
        public static bool HasMerges(List<ClientDiff> diffs)
        {
            foreach (ClientDiff diff in diffs)
            {
                if (diff.HasRelatedMerges())
                    return true;
            }

            return false;
        }
    }
}
