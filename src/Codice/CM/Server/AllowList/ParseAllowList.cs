/*
 * Turns allowlist config text into AllowListEntry objects, one per line that is neither blank nor
 * a comment. The first space-separated token becomes the address and the rest become the users. A
 * missing file yields an empty list.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Server.AllowList
{
    public static class ParseAllowList
    {
        internal static List<AllowListEntry> FromFile(string configFile)
        {
            if (!File.Exists(configFile))
            {
                return new List<AllowListEntry>();
            }

            // FileShare.ReadWrite lets this open succeed while another handle has the file open
            // for writing, as WriteContent does.
            using (Stream input = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return Parse(input);
            }
        }

        /// <summary>
        /// An allowlist entry can either include the ipaddress and the user.
        /// e.g.
        /// // This is a comment
        /// 127.0.0.1
        /// 10.1.2 user1 user2
        /// </summary>
        public static List<AllowListEntry> Parse(Stream input)
        {
            List<AllowListEntry> allowList = new List<AllowListEntry>();
            // Disposing the StreamReader also closes the input stream.
            using (TextReader textReader = new StreamReader(input))
            {
                string confLine;
                while ((confLine = textReader.ReadLine()) != null)
                {
                    // Trimming comes first, so indented "//" lines are skipped too. A "//" later
                    // in the line is not treated as a comment.
                    confLine = confLine.Trim();

                    if (confLine.StartsWith("//"))
                        continue;

                    if (confLine == string.Empty)
                        continue;

                    // Only spaces separate tokens, and empty tokens are removed: "10.1.2  user1
                    // user2" gives address "10.1.2" and users [user1, user2]. Tabs stay inside
                    // tokens.
                    string[] components = confLine.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

                    List<string> users = new List<string>();
                    for (int i = 1; i < components.Length; ++i)
                    {
                        users.Add(components[i]);
                    }

                    allowList.Add(new AllowListEntry(components[0], users));
                }
                return allowList;
            }
        }
    }
}
