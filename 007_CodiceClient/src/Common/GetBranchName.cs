/*
 * Returns the text after the last slash of a branch path, or the whole input if it has no slash.
 */
namespace Codice.Client.Common
{
    public static class GetBranchName
    {
        public static string FromFullBranchName(string fullBranchName)
        {
            var index = fullBranchName.LastIndexOf("/");

            if (index < 0)
            {
                return fullBranchName;
            }

            // For example, "/main/task" has its last slash at index 5, giving "task"; a trailing
            // slash gives an empty string.
            return fullBranchName.Substring(index + 1);
        }
    }
}
