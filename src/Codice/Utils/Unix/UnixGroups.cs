/*
 * Turns each line of /etc/group that has a numeric id into a UnixGroup. The file is parsed anew on
 * each call, so edits to it show up at once.
 */
using System;
using System.Collections.Generic;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// The local groups, read from the group database file on every call.
    /// </summary>
    public static class UnixGroups
    {
        public static List<UnixGroup> GetLocalGroups()
        {
            List<UnixGroup> result = new List<UnixGroup>();

            // name:password:gid:member1,member2
            foreach (string[] fields in UnixDatabaseFile.Read(GROUP_FILE, 3))
            {
                long id;
                // A line whose third field is not a whole number is skipped.
                if (!long.TryParse(fields[2], out id))
                    continue;

                // Blank names are dropped, so "a,, b" gives ["a", "b"]; a line with no fourth
                // field gives no members.
                string[] members = fields.Length > 3
                    ? fields[3].Split(',', StringSplitOptions.RemoveEmptyEntries |
                        StringSplitOptions.TrimEntries)
                    : Array.Empty<string>();

                result.Add(new UnixGroup(fields[0], id, members));
            }

            return result;
        }

        const string GROUP_FILE = "/etc/group";
    }
}
