namespace Codice.Foreign
{
    /// <summary>
    /// Information about the remote reference that is about to be updated.
    /// </summary>
    public class ReferenceToPush
    {
        /// <summary>
        /// Reference to a commit, tag or branch.
        /// </summary>
        public readonly string RefName;

        /// <summary>
        /// SHA-1 to which the commit transitions notes.
        /// </summary>
        public readonly string CommitSha;

        /// <summary>
        /// Creates ReferenceToPush object.
        /// </summary>
        /// <param name="refName">Reference to a commit, tag or branch.</param>
        /// <param name="commitSha">SHA-1 to which the commit transitions notes.</param>
        public ReferenceToPush(string refName, string commitSha)
        {
            // Both fields are readonly, so these values are fixed at construction. Null is not
            // checked.
            RefName = refName;
            CommitSha = commitSha;
        }
    }
}
