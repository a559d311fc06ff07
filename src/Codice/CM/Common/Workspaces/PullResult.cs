/*
 * Immutable result holding a changeset string and a numeric changeset id, with -1 standing for no
 * changeset.
 */
namespace Codice.CM.Common.Workspaces
{
    public readonly struct PullResult
    {
        public readonly string VcsLoadedChangeset;
        public readonly long ChangesetId;

        /// <summary>
        /// Emptiness is judged by the string, while HasChanges is judged by the id. Empty has
        /// neither. BuildWithoutChanges is not empty yet has no changes, and BuildWithChanges with
        /// any id other than -1 has changes.
        /// </summary>
        public bool IsEmpty => VcsLoadedChangeset == null;
        public static readonly PullResult Empty = new PullResult(null, NO_CHANGESET);

        public bool HasChanges => ChangesetId != NO_CHANGESET;

        public static PullResult BuildWithoutChanges(string vcsLoadedChangeset)
        {
            return new PullResult(vcsLoadedChangeset, NO_CHANGESET);
        }

        public static PullResult BuildWithChanges(string vcsLoadedChangeset, long changesetId)
        {
            return new PullResult(vcsLoadedChangeset, changesetId);
        }

        PullResult(string vcsLoadedChangeset, long changesetId)
        {
            VcsLoadedChangeset = vcsLoadedChangeset;
            ChangesetId = changesetId;
        }

        const long NO_CHANGESET = -1;
    }
}
