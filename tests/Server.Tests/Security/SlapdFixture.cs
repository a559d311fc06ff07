/*
 * Prepares a private slapd for the LDAP tests, starts it, and stops it again afterward. The
 * constructor writes three files into a temporary folder: a schema file that adds an objectSid
 * attribute and an auxiliary class to carry it, a slapd.conf with an mdb database, and an LDIF
 * with the entries. slapadd loads the LDIF offline. slapd is then started on a free loopback port
 * and polled until it accepts connections. Dispose finds the running slapd through the pidfile
 * named in the configuration, then removes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Server.Tests.Security
{
    /// <summary>
    /// Runs Debian's slapd (package slapd) on 127.0.0.1 with a throwaway directory holding
    /// dc=example,dc=com, ou=people, uid=alice, and uid=dave and uid=erin (display name "dave"),
    /// which carry an Active Directory objectSid. The directory manager is cn=admin with
    /// password "secret".
    /// </summary>
    public sealed class SlapdFixture : IDisposable
    {
        public const string BaseDn = "dc=example,dc=com";
        public const string AdminDn = "cn=admin,dc=example,dc=com";
        public const string AdminPassword = "secret";

        /// <summary>
        /// Chosen at construction by GetFreePort; tests build their LDAP configuration from it.
        /// </summary>
        public int Port { get; }

        public SlapdFixture()
        {
            // A random folder name keeps separate runs on one machine apart.
            mDir = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(mDir, "db"));

            string sidSchema = Path.Combine(mDir, "sid.schema");
            // sidHolder is AUXILIARY, so entries can add it next to inetOrgPerson and be allowed
            // an objectSid.
            File.WriteAllText(sidSchema, string.Join("\n",
                "attributetype ( 1.2.840.113556.1.4.146 NAME 'objectSid' EQUALITY octetStringMatch"
                    + " SYNTAX 1.3.6.1.4.1.1466.115.121.1.40 SINGLE-VALUE )",
                "objectclass ( 1.3.6.1.4.1.4203.666.11.1 NAME 'sidHolder' SUP top AUXILIARY MAY objectSid )",
                ""));

            string conf = Path.Combine(mDir, "slapd.conf");
            // The included schema files and /usr/lib/ldap must exist where the slapd package
            // installs them. The pidfile line is what Dispose uses to find the server.
            File.WriteAllText(conf, string.Join("\n",
                "include /etc/ldap/schema/core.schema",
                "include /etc/ldap/schema/cosine.schema",
                "include /etc/ldap/schema/inetorgperson.schema",
                "include " + sidSchema,
                "pidfile " + Path.Combine(mDir, "slapd.pid"),
                "modulepath /usr/lib/ldap",
                "moduleload back_mdb",
                "database mdb",
                "suffix \"" + BaseDn + "\"",
                "rootdn \"" + AdminDn + "\"",
                "rootpw " + AdminPassword,
                "directory " + Path.Combine(mDir, "db"),
                ""));

            string ldif = Path.Combine(mDir, "base.ldif");
            // Each entry ends with an empty string, which becomes the blank line LDIF needs
            // between entries. The double colon in "objectSid::" marks a base64 value, which Sid
            // returns.
            File.WriteAllText(ldif, string.Join("\n",
                "dn: " + BaseDn, "objectClass: dcObject", "objectClass: organization",
                "o: Example", "dc: example", "",
                "dn: ou=people," + BaseDn, "objectClass: organizationalUnit", "ou: people", "",
                "dn: uid=alice,ou=people," + BaseDn, "objectClass: inetOrgPerson",
                "uid: alice", "cn: Alice", "sn: A", "userPassword: alicepwd", "",
                "dn: uid=dave,ou=people," + BaseDn, "objectClass: inetOrgPerson", "objectClass: sidHolder",
                "uid: dave", "cn: Dave", "sn: D", "objectSid:: " + Sid(1001), "",
                "dn: uid=erin,ou=people," + BaseDn, "objectClass: inetOrgPerson", "objectClass: sidHolder",
                "uid: erin", "cn: Erin", "sn: E", "displayName: dave", "objectSid:: " + Sid(1002), ""));

            // slapadd writes straight into the database folder, so it runs before slapd starts and
            // needs no bind.
            Run("slapadd", "-f " + conf + " -l " + ldif);

            Port = GetFreePort();
            // slapd detaches when started this way, so Run returns once the launch succeeds. -h
            // binds it to the loopback address and the chosen port only.
            Run("slapd", "-f " + conf + " -h ldap://127.0.0.1:" + Port + "/");
            // A started slapd may not listen yet, so the port is polled before any test uses it.
            WaitUntilListening(Port);
        }

        public void Dispose()
        {
            // If slapd never started there is no pidfile, and only the folder is removed.
            string pidFile = Path.Combine(mDir, "slapd.pid");
            if (File.Exists(pidFile))
            {
                int pid = int.Parse(File.ReadAllText(pidFile).Trim());
                using (Process slapd = Process.GetProcessById(pid))
                {
                    slapd.Kill();
                    // Waits at most 5000 ms for the killed process before the folder is deleted.
                    slapd.WaitForExit(5000);
                }
            }

            Directory.Delete(mDir, true);
        }

        // The binary form of S-1-5-21-1-2-3-<rid>, in base64 for the LDIF.
        static string Sid(int rid)
        {
            // 28 bytes: revision 1, a count of 5 sub-authorities, a six-byte big-endian authority
            // whose last byte is 5, then five 32-bit sub-authorities starting at offset 8.
            byte[] sid = new byte[28];
            sid[0] = 1;
            sid[1] = 5;
            sid[7] = 5;
            // BitConverter writes host byte order, while the sub-authorities of a binary SID are
            // little-endian.
            BitConverter.GetBytes(21).CopyTo(sid, 8);
            BitConverter.GetBytes(1).CopyTo(sid, 12);
            BitConverter.GetBytes(2).CopyTo(sid, 16);
            BitConverter.GetBytes(3).CopyTo(sid, 20);
            BitConverter.GetBytes(rid).CopyTo(sid, 24);
            return Convert.ToBase64String(sid);
        }

        static void Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(FindProgram(program), arguments);
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;

            using (Process process = Process.Start(info))
            {
                // Only stderr is read, and it goes into the exception message when the exit code
                // is nonzero.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " failed: " + error);
            }
        }

        static string FindProgram(string program)
        {
            // Searched in this order; the first path that exists is used.
            foreach (string dir in new[] { "/usr/sbin", "/usr/bin", "/sbin" })
            {
                string path = Path.Combine(dir, program);
                if (File.Exists(path))
                    return path;
            }

            throw new InvalidOperationException(
                program + " not found: install the Debian package slapd");
        }

        static int GetFreePort()
        {
            // Port 0 lets the OS pick a free port, which is read back and then released for slapd.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WaitUntilListening(int port)
        {
            // 100 tries with 100 ms pauses, about ten seconds in all before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        // A refused connection throws SocketException, which means slapd is not
                        // listening yet.
                        client.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            throw new InvalidOperationException("slapd did not start on port " + port);
        }

        readonly string mDir;
    }
}
