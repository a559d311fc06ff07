using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers.Tree
{
    /// <summary>
    /// Reads the children of one directory revision from the child items data file, where the
    /// child items index says they are, with their names from the item names cache. Xlinks are
    /// not children here.
    /// </summary>
    internal static class RevisionChildrenReader
    {
        /// <summary>
        /// Empty when the revision has no children block (a file, or an empty directory).
        /// </summary>
        internal static ChildItem[] GetRevisionChildren(
            uint orgId,
            RepId repId,
            int dirRevId,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache)
        {
            long offset;
            if (!childItemIndexCache.GetRepositoryCache(orgId, repId).TryGet(dirRevId, out offset))
                return new ChildItem[0];

            List<ChildItemRow> rows;
            using (ChildItemReader reader = ChildItemReader.Build(
                storageFiles.GetRepositoryChildItemDataFile(orgId, repId)))
            {
                rows = reader.ReadDirectoryChildren(offset);
            }

            ThreadSafeBidirectionalCache<string, uint> names = itemNameCache.GetRepositoryCache(orgId, repId);
            List<ChildItem> result = new List<ChildItem>(rows.Count);

            foreach (ChildItemRow row in rows)
            {
                if (row.ChildType == ChildType.Xlink)
                    continue;

                string name;
                if (!names.TryGetReverse(row.NameOffset, out name))
                    name = string.Empty;

                ChildItem child = new ChildItem(name, dirRevId, row.RevisionId, row.GetIntFsProtection());
                child.IsDirectory = row.ChildType == ChildType.Directory;
                result.Add(child);
            }

            return result.ToArray();
        }
    }
}
