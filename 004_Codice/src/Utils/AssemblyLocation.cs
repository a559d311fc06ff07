/*
 * Finds an assembly's file path and its directory. It prefers the local path of the assembly's
 * escaped code base when that parses as an absolute file URI. Any other case falls back to
 * Assembly.Location.
 */
using System;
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
            // A code base that is null, fails to parse, or is not a file URI all lead to
            // Assembly.Location.
            string codeBase = assembly.EscapedCodeBase;
            if (codeBase == null)
                return assembly.Location;

            Uri result;
            if (!Uri.TryCreate(codeBase, UriKind.Absolute, out result))
                return assembly.Location;

            if (result.IsFile)
                return result.LocalPath;

            return assembly.Location;
        }
    }
}
