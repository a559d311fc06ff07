/*
 * Holds one item difference built from a revision, a path and a status. The shorter constructor
 * stores no base revision and the cleaned protection marker, so the entry reports neither a
 * content change nor a protection change.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public class DiffChanged : Difference
    {
        public DiffChanged(
            RevisionInfo revInfo, 
            int itemFSProtection,
            String path,
            Int64 parentItemId, 
            DiffNodeStatus status,
            RevisionInfo baseRevInfo,
            int baseItemFSProtection)
            :
            base(revInfo, itemFSProtection, path, parentItemId, status, baseRevInfo, baseItemFSProtection)
        {
        }

        public DiffChanged(
            RevisionInfo revInfo,
            int itemFSProtection,
            String path,
            Int64 parentItemId,
            DiffNodeStatus status)
            :
            this(revInfo, itemFSProtection, path, parentItemId, status, null, CLEANED_BASE_ITEM_FS)
        {
        }

        public override void AppendPath(String path)
        {
            // Puts the given path in front of the stored one without adding a separator: "/src"
            // and "/a.txt" give "/src/a.txt".
            mPath = path + mPath;
        }
    }
}
