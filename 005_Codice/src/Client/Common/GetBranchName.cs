/*
 * Returns the text after the last slash of a branch path, so "/main/task12" gives "task12"; a name
 * without a slash comes back whole.
 */
namespace Codice.Client.Common
{
    public static class GetBranchName
    {
        public static string FromFullBranchName(string fullBranchName)
        {
            int toIndex = fullBranchName.LastIndexOf("/");

            if (toIndex < 0)
                return fullBranchName;

            return fullBranchName.Substring(toIndex + 1);
        }
    }
}
