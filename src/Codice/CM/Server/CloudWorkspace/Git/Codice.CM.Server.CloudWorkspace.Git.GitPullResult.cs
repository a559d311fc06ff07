namespace Codice.CM.Server.CloudWorkspace.Git
{
    // Result of pulling in a Git workspace.
    //
    // Three outcomes:
    //   • Empty — no commit identity (CommitSha is null) and no
    //     changeset id.
    //   • Without changes — commit identity (CommitSha), no changeset id.
    //   • With changes — commit identity (CommitSha) and the changeset id
    //     of the new commit.

    internal readonly struct GitPullResult
    {
        internal readonly string CommitSha;
        internal readonly long ChangesetId;

        internal bool IsEmpty => CommitSha == null;
        /// <summary>
        /// -1 is reserved for "no changeset", so a real changeset id can never be -1.
        /// </summary>
        internal bool HasChanges => ChangesetId != -1;

        internal static GitPullResult BuildWithoutChanges(string commitSha)
        {
            return new GitPullResult(commitSha, -1);
        }

        internal static GitPullResult BuildWithChanges(
            string commitSha, long changesetId)
        {
            return new GitPullResult(commitSha, changesetId);
        }

        GitPullResult(string commitSha, long changesetId)
        {
            CommitSha = commitSha;
            ChangesetId = changesetId;
        }

        /// <summary>
        /// A null CommitSha is what makes IsEmpty true.
        /// </summary>
        internal static readonly GitPullResult Empty =
            new GitPullResult(null, -1);
    }
}
