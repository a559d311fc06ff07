/*
 * Markers used in stored filter rules: the old workspace variable, the current workspace character
 * and the comment prefix.
 */
namespace Codice.Client.Commands.Matcher
{
    public static class StoredRulesFormat
    {
        public const string OLD_CURRENT_WORKSPACE_VARIABLE = "$workspace";
        public const char CURRENT_WORKSPACE_VARIABLE = '/';
        public const char COMMENT_PREFIX = '#';
    }
}
