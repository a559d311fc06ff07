/*
 * Maps a changeset GUID to its numeric id within a repository.
 */
using System;

using Codice.CM.Common;



namespace Codice.Client.Common
{
    public interface IChangesetGuidResolver
    {
        long GetChangesetId(RepositoryInfo repInfo, Guid csetGuid);
    }
}
