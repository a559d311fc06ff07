/*
 * Exposes a Git repository mapping and translates changeset GUIDs to commits, given a root
 * repository and changeset, and commits back to GUIDs.
 */
using Codice.Client.BaseCommands.Sync.Settings.Git;

using System;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    public interface IRepositoryTranslator
    {
        GitRepositoryMapping Mapping { get; }

        string GetChangesetCommit(Guid csetGuid, string rootRepName, long rootCset);

        Guid GetCommitChangeset(string commit);
    }
}
