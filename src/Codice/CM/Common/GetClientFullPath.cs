/*
 * Joins a workspace root and an item path into a client path that uses the workspace's separator
 * style.
 */
using System;

namespace Codice.CM.Common
{
    public static class GetClientFullPath
    {
        /// <summary>
        /// Nothing is inserted between the two parts, so itemCmPath needs its own leading '/'.
        /// Examples: "/" + "/a" gives "/a"; "/ws/" + "/a/b" gives "/ws/a/b"; "C:\ws\" + "/a/b"
        /// gives "C:\ws\a\b", with its slashes turned into backslashes.
        /// </summary>
        public static string Get(string workspacePath, string itemCmPath)
        {
            if (workspacePath == @"/")
                return itemCmPath;

            if (workspacePath.IndexOf('/') != -1)
            {
                if (workspacePath[workspacePath.Length - 1] == '/')
                    workspacePath = workspacePath.Substring(0, workspacePath.Length - 1);

                return workspacePath + itemCmPath;
            }

            if (workspacePath[workspacePath.Length - 1] == '\\')
                workspacePath = workspacePath.Substring(0, workspacePath.Length - 1);

            return workspacePath + itemCmPath.Replace('/', '\\');
        }
    }
}
