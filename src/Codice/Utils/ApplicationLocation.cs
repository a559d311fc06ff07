/*
 * Returns the application's base directory as reported by AppContext.
 */
using System;

namespace Codice.Utils
{
    public static class ApplicationLocation
    {
        public static string GetAppPath()
        {
            return AppContext.BaseDirectory;
        }
    }
}
