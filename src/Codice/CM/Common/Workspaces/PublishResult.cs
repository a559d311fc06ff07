/*
 * Immutable outcome of a publish: the new changeset, plus the subbranch name when the result
 * landed on a subbranch instead of the target branch.
 */
namespace Codice.CM.Common.Workspaces
{
    public readonly struct PublishResult
    {
        public readonly string NewChangeset;
        public readonly string Subbranch;

        public bool IsOnSubbranch => Subbranch != null;

        /// <summary>
        /// Empty has a null changeset, so IsEmpty is true for it. Any result built with a null
        /// changeset is also empty.
        /// </summary>
        public bool IsEmpty => NewChangeset == null;

        public static readonly PublishResult Empty = new PublishResult(null, null);

        public static PublishResult BuildOnTargetBranch(string newChangeset)
        {
            return new PublishResult(newChangeset, null);
        }

        public static PublishResult BuildOnSubbranch(string newChangeset, string subbranch)
        {
            return new PublishResult(newChangeset, subbranch);
        }

        PublishResult(string newChangeset, string subbranch)
        {
            NewChangeset = newChangeset;
            Subbranch = subbranch;
        }
    }
}
