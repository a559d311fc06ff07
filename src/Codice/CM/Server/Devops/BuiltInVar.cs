/*
 * Expands a "${builtIn}" prefix, matched without regard to case, in configured paths. Replace
 * swaps the prefix for the devops folder's builtin subfolder and keeps the rest:
 * "${builtIn}/x/y.exe" with devops path "/d" becomes "/d/builtin/x/y.exe". GetBuiltInExecPath
 * instead maps a prefixed path to the folder returned by ServerPath.Get plus the file name alone.
 */
using System;
using System.IO;

namespace Codice.CM.Server.Devops
{
    public static class BuiltInVar
    {
        public static string Replace(
            string devopsPath,
            string path)
        {
            if (!IsBuiltInPath(path))
                return path;

            string variablePath = GetBuiltInDirPath(devopsPath);

            return variablePath + path.Substring(BUILTIN_VARIABLE.Length);
        }

        public static string GetBuiltInExecPath(
            string devopsPath,
            string path)
        {
            if (IsBuiltInPath(path))
                return Path.Combine(ServerPath.Get(), System.IO.Path.GetFileName(path));

            return Replace(devopsPath, path);
        }

        internal static bool IsBuiltInPath(string path)
        {
            return path.StartsWith(BUILTIN_VARIABLE, StringComparison.OrdinalIgnoreCase);
        }

        static string GetBuiltInDirPath(string devopsPath)
        {
            return Path.Combine(devopsPath, "builtin");
        }

        const string BUILTIN_VARIABLE = "${builtIn}";
    }
}
