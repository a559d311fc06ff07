/*
 * Builds REST endpoint URIs. GetFullUri escapes each argument and formats it into a relative path
 * template, then resolves that path against a base URI. GetBaseUri reads the base URI from a file
 * in the server directory when that file exists, and otherwise returns the built-in default.
 */
using System;
using System.IO;
using Codice.LogWrapper;

namespace Codice.CM.Server.Api
{
    public static class ApiUris
    {
        /// <summary>
        /// Example: template "/api/org/{0}" with argument "a b" becomes "/api/org/a%20b". A
        /// template starting with '/' replaces the base URI's path rather than appending to it.
        /// </summary>
        public static Uri GetFullUri(Uri baseUri, string partialUri, params string[] args)
        {
            var escapedArgs = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                escapedArgs[i] = Uri.EscapeDataString(args[i]);
            }

            string finalPartialUri = string.Format(partialUri, escapedArgs);
            return new Uri(baseUri, finalPartialUri);
        }

        public static string GetBaseUri()
        {
            string filePath = GetDebugUriFilePath();
            if (!File.Exists(filePath))
                return BASE_URI;

            try
            {
                // Trimming drops a trailing newline from the file. A read error falls back to the
                // default below.
                return File.ReadAllText(filePath).Trim();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot read URI specified at '{0}'. Will default to {1}: {2}",
                    filePath, BASE_URI, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return BASE_URI;
            }
        }

        static string GetDebugUriFilePath()
        {
            return Path.Combine(ServerPath.Get(), DEBUG_URI_FILE);
        }

        static readonly string BASE_URI = "https://www.vendor.example";
        private const string DEBUG_URI_FILE = "apm.conf";

        private static readonly ILog mLog = LogManager.GetLogger("RestApi");
    }
}
