/*
 * Sorts annotation entries by their Content text using current-culture string.Compare, placing
 * null entries before non-null ones.
 */
using System.Collections.Generic;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Annotate
{
    class DirectoriesEntriesComparer : IComparer<AnnotateInfo>
    {
        public int Compare(AnnotateInfo x, AnnotateInfo y)
        {
            if (x == null && y == null)
                return 0;

            if (x == null)
                return -1;

            if (y == null)
                return 1;

            return string.Compare(x.Content, y.Content);
        }
    }
}
