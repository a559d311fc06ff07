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
    /// dc=example,dc=com, ou=people and uid=alice. The directory manager is cn=admin with
    /// password "secret".
    /// </summary>
    public sealed class SlapdFixture : IDisposable
    {
        public const string BaseDn = "dc=example,dc=com";
        public const string AdminDn = "cn=admin,dc=example,dc=com";
        public const string AdminPassword = "secret";

        public int Port { get; }

        public SlapdFixture()
        {
            // Every fixture gets a directory of its own, which Dispose removes whole.
            mDir = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(mDir, "db"));

            string conf = Path.Combine(mDir, "slapd.conf");
            // inetorgperson.schema builds on core and cosine, so those are included before it.
            File.WriteAllText(conf, string.Join("\n",
                "include /etc/ldap/schema/core.schema",
                "include /etc/ldap/schema/cosine.schema",
                "include /etc/ldap/schema/inetorgperson.schema",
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
            File.WriteAllText(ldif, string.Join("\n",
                "dn: " + BaseDn, "objectClass: dcObject", "objectClass: organization",
                "o: Example", "dc: example", "",
                "dn: ou=people," + BaseDn, "objectClass: organizationalUnit", "ou: people", "",
                "dn: uid=alice,ou=people," + BaseDn, "objectClass: inetOrgPerson",
                "uid: alice", "cn: Alice", "sn: A", "userPassword: alicepwd", ""));

            // The entries are loaded offline, before slapd runs.
            Run("slapadd", "-f " + conf + " -l " + ldif);

            // The port is taken from the OS and released, then bound by slapd.
            Port = GetFreePort();
            // slapd goes to the background and its launcher exits, so Run returns. The pidfile is
            // how Dispose finds the daemon.
            Run("slapd", "-f " + conf + " -h ldap://127.0.0.1:" + Port + "/");
            // The daemon may not yet accept connections when its launcher has exited.
            WaitUntilListening(Port);
        }

        public void Dispose()
        {
            string pidFile = Path.Combine(mDir, "slapd.pid");
            if (File.Exists(pidFile))
            {
                int pid = int.Parse(File.ReadAllText(pidFile).Trim());
                using (Process slapd = Process.GetProcessById(pid))
                {
                    slapd.Kill();
                    // Waits up to 5 s for slapd to exit before its directory is deleted.
                    slapd.WaitForExit(5000);
                }
            }

            Directory.Delete(mDir, true);
        }

        static void Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(FindProgram(program), arguments);
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;

            using (Process process = Process.Start(info))
            {
                // Standard error is read before waiting, so a full pipe cannot stall the child.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " failed: " + error);
            }
        }

        static string FindProgram(string program)
        {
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
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WaitUntilListening(int port)
        {
            // 100 tries, 100 ms apart: about 10 s.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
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
