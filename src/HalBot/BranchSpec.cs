namespace HalBot
{
    /// <summary>
    /// Reads the branch's own name out of a full name or a spec: "/main/scm123",
    /// "br:/main/scm123" and "br:/main/scm123@repo@server" all give "scm123".
    /// </summary>
    internal static class BranchSpec
    {
        internal static string GetName(string branch)
        {
            if (string.IsNullOrEmpty(branch))
                return string.Empty;

            string name = branch.StartsWith("br:") ? branch.Substring("br:".Length) : branch;

            int at = name.IndexOf('@');
            if (at >= 0)
                name = name.Substring(0, at);

            return name.Substring(name.LastIndexOf('/') + 1);
        }
    }
}
