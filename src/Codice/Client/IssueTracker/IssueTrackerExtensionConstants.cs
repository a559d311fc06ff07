namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// Object kinds of the "plastic://kind=spec" links that extensions write in the tracker so
    /// the client opens the diff of a changeset or branch.
    /// </summary>
    public static class IssueTrackerExtensionConstants
    {
        public const string CSET_DIFF_STRING = "csetdiff";
        public const string BRANCH_DIFF_STRING = "branchdiff";
    }
}
