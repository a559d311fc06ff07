/*
 * Immutable pull outcome held in two fields. Empty has a null sha and changeset -1.
 * BuildWithoutChanges keeps a sha with changeset -1. BuildWithChanges keeps both the sha and the
 * changeset id.
 */
namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal readonly struct GitPullResult
    {
        // Three possible states must stay distinguishable: empty hand-off, commit advanced with no materialized CS, CS inserted.
        internal readonly string? CommitSha;
        internal readonly long ChangesetId;

        internal bool IsEmpty => CommitSha == null;
        /// <summary>
        /// -1 is the no-changeset sentinel, so Empty also reports HasChanges as false.
        /// </summary>
        internal bool HasChanges => ChangesetId != -1;

        internal static readonly GitPullResult Empty = new(null, -1);

        internal static GitPullResult BuildWithoutChanges(string commitSha)
        {
            return new GitPullResult(commitSha, -1);
        }

        internal static GitPullResult BuildWithChanges(string commitSha, long changesetId)
        {
            return new GitPullResult(commitSha, changesetId);
        }

        private GitPullResult(string? commitSha, long changesetId)
        {
            CommitSha = commitSha;
            ChangesetId = changesetId;
        }
    }
}
