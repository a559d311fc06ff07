using System;

namespace Codice.CM.Server.Replication
{
    // Resolves a source changeset id to the corresponding changeset GUID.
    internal interface ISourceChangesetIdToGuidResolver
    {
        /// <summary>
        /// The id belongs to the source repository, so the GUID is the portable key.
        /// </summary>
        Guid GetGuidFromSourceObjectId(long srcObjId);
    }
}
