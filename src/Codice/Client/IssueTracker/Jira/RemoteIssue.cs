namespace Codice.Client.IssueTracker.Jira
{
    /// <summary>
    ///  This class contains all the necessary information to manage a remote issue. It is
    ///  dependent on the issue system.
    /// </summary>
    internal class RemoteIssue
    {
        /// <summary>
        /// Holds the issue together with a custom field helper built from that same issue. Both are
        /// fixed at construction.
        /// </summary>
        public RemoteIssue(JiraIssue issue)
        {
            mHelper = new CustomFieldHelper(issue);
            mIssue = issue;
        }

        /// <summary>
        /// Gets the remote issue itself (Jira Rest implementation).
        /// </summary>
        /// <value>The issue.</value>
        public JiraIssue issue
        {
            get { return mIssue; }
        }

        /// <summary>
        /// Gets the custom field helper.
        /// </summary>
        /// <value>The custom field helper.</value>
        public CustomFieldHelper customFieldValues
        {
            get { return mHelper; }
        }

        CustomFieldHelper mHelper;
        JiraIssue mIssue;
    }
}
