/*
 * Wraps a JiraIssue so custom fields can be read by number. An id such as 10010 maps to the key
 * customfield_10010, and a null issue gives null for every id.
 */
using System;

namespace Codice.Client.IssueTracker.Jira
{
    internal class CustomFieldHelper
    {
        const string CUSTOM_FIELD_KEY = "customfield_";

        public CustomFieldHelper(JiraIssue issue)
        {
            mIssue = issue;
        }
        
        public string this[int customId]
        {
            get
            {
                if (mIssue == null) return null;

                return mIssue.GetCustomField(
                    String.Concat(CUSTOM_FIELD_KEY, customId));
            }
        }
        
        JiraIssue mIssue;
    }
}
