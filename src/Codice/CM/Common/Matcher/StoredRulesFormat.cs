/*
 * Markers in stored rules: a workspace variable in word form or as '/', and '#' for comments.
 */
namespace Codice.CM.Common.Matcher
{
    public static class StoredRulesFormat
    {
        public const string OLD_CURRENT_WORKSPACE_VARIABLE = "$workspace";
        public const char CURRENT_WORKSPACE_VARIABLE = '/';
        public const char COMMENT_PREFIX = '#';
    }
}
