using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs
{
    /// <summary>
    /// Deletes the data of file revisions left unreferenced when changesets are deleted, from the
    /// local blob files or from the cloud storage.
    /// </summary>
    internal interface IDeleteChangesetFileBlobs
    {
        void TryDelete(uint orgId, RepId repId, HashSet<int> fileRevIds, string deleteOperationMsg);
    }
}
