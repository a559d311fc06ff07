using System.Collections.Generic;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// The local user accounts, read from the passwd database file on every call.
    /// </summary>
    public static class UnixUsers
    {
        public static List<UnixAccount> GetLocalUsers()
        {
            List<UnixAccount> result = new List<UnixAccount>();

            // name:password:uid:gid:gecos:home:shell
            foreach (string[] fields in UnixDatabaseFile.Read(PASSWD_FILE, 3))
            {
                long id;
                if (!long.TryParse(fields[2], out id))
                    continue;

                result.Add(new UnixAccount(fields[0], id));
            }

            return result;
        }

        const string PASSWD_FILE = "/etc/passwd";
    }
}
