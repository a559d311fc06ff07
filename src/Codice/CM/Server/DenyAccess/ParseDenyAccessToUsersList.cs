/*
 * Reads the denied-users file into a set of user names, one name per line, trimmed, with blank
 * lines and lines beginning with // skipped. TryParseFile wraps ParseFile and turns any exception
 * into a logged warning, a debug stack trace and a false result.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Server.DenyAccess
{
    public static class ParseDenyAccessToUsersList
    {
        /// <summary>
        /// Parse a file containing a list of denied users.
        /// </summary>
        /// <param name="configFile">Path to the conf file.</param>
        /// <param name="deniedUsers">The list of denied users.</param>
        /// <remarks>
        /// Lines starting with // (or empty lines) will be ignored.
        /// </remarks>
        public static bool TryParseFile(
            string configFile,
            out HashSet<string> deniedUsers)
        {
            try
            {
                // A missing file is not a failure: ParseFile returns an empty set and this method
                // returns true.
                deniedUsers = ParseFile(configFile);
                return true;
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Unable to read the denied users file '{0}': {1}",
                    configFile, e.Message);

                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
            }

            // On failure the out value is null, so callers must check the result before using it.
            deniedUsers = null;
            return false;
        }

        internal static HashSet<string> ParseFile(string configFile)
        {
            if (!File.Exists(configFile))
            {
                return new HashSet<string>();
            }

            using (Stream inputStream = new FileStream(configFile,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return Parse(inputStream);
            }
        }

        internal static HashSet<string> Parse(Stream input)
        {
            HashSet<string> deniedUsers = new HashSet<string>();

            using (TextReader reader = new StreamReader(input))
            {
                string line, nextLine;
                while ((line = reader.ReadLine()) != null)
                {
                    // For example, the line '   user1  ' adds user1, while '  // note' or a line
                    // of spaces adds nothing; duplicate names collapse in the set.
                    nextLine = line.Trim();
                    if (nextLine.StartsWith("//") || nextLine == string.Empty)
                    {
                        continue;
                    }

                    deniedUsers.Add(nextLine);
                }
                return deniedUsers;
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("ParseDenyAccessToUsersList");
    }
}
