/*
 * Defines two orderings for ChildItem. The first orders by identity, placing xlinks after ordinary
 * items and sorting xlinks by GUID and the rest by item id. The second orders for display, with
 * nulls first, directories before files and names compared without regard to case.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Differences
{
    public class ChildItemItemIdComparer : IComparer<ChildItem>
    {
        public int Compare(ChildItem x, ChildItem y)
        {
            if (ChildXlink.IsChildXlinkInfo(x))
            {
                if (!ChildXlink.IsChildXlinkInfo(y))
                    return 1;

                Xlink xlink1 = ChildXlink.GetXlink(x);
                Xlink xlink2 = ChildXlink.GetXlink(y);

                return xlink1.GUID.CompareTo(xlink2.GUID);
            }

            // An ordinary item always sorts before an xlink.
            if (ChildXlink.IsChildXlinkInfo(y))
                return -1;

            // Example: item ids 3 and 7 give -1; equal ids give 0.
            if (x.FileItemId < y.FileItemId)
                return -1;

            return x.FileItemId == y.FileItemId ? 0 : 1;
        }
    }

    public class ChildItemByDirAndByNameComparer : IComparer<ChildItem>
    {
        public int Compare(ChildItem x, ChildItem y)
        {
            if (x == null && y == null)
                return 0;

            if (x == null)
                return -1;

            if (y == null)
                return 1;

            //dirs first
            if (x.IsDirectory && !y.IsDirectory)
                return -1;

            if (!x.IsDirectory && y.IsDirectory)
                return 1;

            return mNameComparer.Compare(x.Name, y.Name);
        }

        /// <summary>
        /// Shared by all instances; the default CaseInsensitiveComparer uses the culture current
        /// when it is created.
        /// </summary>
        static CaseInsensitiveComparer mNameComparer =
            new CaseInsensitiveComparer();
    }
}
