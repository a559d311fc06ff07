/*
 * Removes a leading "$workspace" prefix from a filter rule and keeps a leading '!' when there is
 * one. For example, "$workspace/bin" becomes "/bin" and "!$workspace/bin" becomes "!/bin", while
 * rules without the prefix come back unchanged.
 */
using System;

namespace Codice.Client.BaseCommands.Filters
{
    public static class CleanOldWorkspaceVariable
    {
        public static string FromRule(string rule)
        {
            if (rule.Length < WORKSPACE_VARIABLE.Length)
                return rule;

            if (rule[0] == '!')
            {
                if (rule.Length <= WORKSPACE_VARIABLE.Length)
                    return rule;

                if (rule.IndexOf(WORKSPACE_VARIABLE, 1, WORKSPACE_VARIABLE.Length) == 1)
                    return String.Concat("!", rule.Substring(WORKSPACE_VARIABLE.Length + 1));

                return rule;
            }

            if (rule.StartsWith(WORKSPACE_VARIABLE))
                return rule.Substring(WORKSPACE_VARIABLE.Length);

            return rule;
        }

        const string WORKSPACE_VARIABLE = "$workspace";
    }
}
