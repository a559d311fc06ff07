using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.GitRepo
{
    /// <summary>
    /// Order changesets from the older one to the latest one according to its
    /// UtcTimeStamp
    /// </summary>
    internal class ChangesetSorter : IComparer<ChangesetInfo>
    {
        #region IComparer<ChangesetInfo> Members

        /// <summary>
        /// Only UtcTimeStamp is compared. Equal timestamps compare as equal, so their relative
        /// order depends on the sort algorithm.
        /// </summary>
        int IComparer<ChangesetInfo>.Compare(ChangesetInfo x, ChangesetInfo y)
        {
            return DateTime.Compare(x.UtcTimeStamp, y.UtcTimeStamp);
        }

        #endregion
    }
}
