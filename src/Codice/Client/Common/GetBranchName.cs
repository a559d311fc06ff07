/*
 * Reduces a full branch path to its last segment, so "/main/task001" yields "task001"; names
 * without '/' return unchanged.
 */
namespace Codice.Client.Common
{
    public static class GetBranchName
    {
        public static string FromFullBranchName(string fullBranchName)
        {
            int lastIndexOfFwd = fullBranchName.LastIndexOf("/");

            if (lastIndexOfFwd < 0)
                return fullBranchName;

            return fullBranchName.Substring(lastIndexOfFwd + 1);
        }
    }
}
