/*
 * Finds where an assembly was loaded from. It prefers the local path of the escaped code base when
 * that is an absolute file URI, and falls back to Assembly.Location when the code base is null,
 * cannot be parsed or is not a file.
 */
using System.Reflection;
using System.IO;

namespace Codice.Utils
{
    public static class AssemblyLocation
    {
        public static string GetAssemblyDirectory(Assembly assembly)
        {
            return Path.GetDirectoryName(GetAssemblyLocation(assembly));
        }

        public static string GetAssemblyLocation(Assembly assembly)
        {
            string escapedAssemblyCodeBase = assembly.EscapedCodeBase;

            if (escapedAssemblyCodeBase == null)
                return assembly.Location;

            bool bReadUriSuccess = System.Uri.TryCreate(escapedAssemblyCodeBase,
                System.UriKind.Absolute, out System.Uri uri);

            if (!bReadUriSuccess)
                return assembly.Location;

            if (uri.IsFile)
                return uri.LocalPath;

            return assembly.Location;
        }
    }
}
