/*
 * Splits and joins '/'-separated paths. GetParent and GetName return slices of the input span
 * without allocating, and the Str variants copy those slices into new strings. Combine joins two
 * parts with exactly one separator when path1 ends without one.
 */
using System;
using System.Runtime.CompilerServices;

namespace Codice.CM.Common
{
    public static class CmPath
    {
        public static string GetParentStr(ReadOnlySpan<char> path)
        {
            ReadOnlySpan<char> parent = GetParent(path);

            return new string(parent);
        }

        public static ReadOnlySpan<char> GetParent(ReadOnlySpan<char> path)
        {
            if (path.IsEmpty)
                return path;

            int indexSlash = path.LastIndexOf('/');

            // Expects at least one '/': "/a/b" gives "/a", and "/a" has its slash at index 0, so
            // the root "/" is returned instead of an empty slice.
            ReadOnlySpan<char> result = indexSlash != 0 ? path[..indexSlash] : "/".AsSpan();

            return result;
        }

        public static string GetNameStr(ReadOnlySpan<char> path)
        {
            ReadOnlySpan<char> name = GetName(path);

            return new string(name);
        }

        public static ReadOnlySpan<char> GetName(ReadOnlySpan<char> path)
        {
            if (path.IsEmpty)
                return path;

            // The root "/" has no name of its own, so an empty span is returned.
            if (path.Length == 1 && path[0] == '/')
                return ReadOnlySpan<char>.Empty;

            // "/a/b" gives "b"; a path with no slash gives -1 + 1 = 0, so the whole path is its
            // name.
            ReadOnlySpan<char> result = path[(path.LastIndexOf('/') + 1)..];

            return result;
        }

        public static string Combine(string path1, string path2)
        {
            // Avoids a double slash when joining onto the root, e.g. "/" and "a" give "/a".
            if (path1 == "/")
            {
                return path1 + path2;
            }

            return path1 + "/" + path2;
        }

        public static string Combine(ReadOnlySpan<char> path1, ReadOnlySpan<char> path2)
        {
            // Reads the last character, so path1 must be non-empty; "/a/" and "b" give "/a/b", and
            // "/a" and "b" give the same.
            if(path1[^1] != '/')
                return path1.ToString() + "/" + path2.ToString();

            return path1.ToString() + path2.ToString();
        }
    }
}
