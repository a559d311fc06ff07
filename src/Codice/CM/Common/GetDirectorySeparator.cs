/*
 * Reports a backslash if the path contains one anywhere, otherwise a slash. "" gives '/'.
 */
using System;

namespace Codice.CM.Common
{
    public static class GetDirectorySeparator
    {
        public static char FromPath(string path)
        {
            if (path.IndexOf('\\') != -1)
                return '\\';

            return '/';
        }
    }
}
