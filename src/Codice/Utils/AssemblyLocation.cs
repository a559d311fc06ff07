/*
 * Resolves where an assembly lives on disk, preferring the path from its escaped code base when
 * that is an absolute file URI, otherwise using Assembly.Location.
 */
using System;
using System.IO;
using System.Reflection;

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
            string assemblyEscapedCodeBase = assembly.EscapedCodeBase;

            if (assemblyEscapedCodeBase == null)
                return assembly.Location;

            if (!Uri.TryCreate(assemblyEscapedCodeBase, UriKind.Absolute, out Uri uri))
                return assembly.Location;

            // LocalPath turns the URI back into an unescaped file system path.
            if (uri.IsFile)
                return uri.LocalPath;

            return assembly.Location;
        }
    }
}
