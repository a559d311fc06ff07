using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Loader;
using Codice.CM.Server;
using PlasticPipe;
using Xunit;

namespace Server.Tests.Start
{
    // One server for the tests of the "Server" collection, started as LoaderApp.Main starts it in
    // its smoke-test mode, behind the licence check: ServerConf.UnitTesting is the code's own test
    // path, and it loads the unit-testing licence. Its storage is a folder of its own.
    public sealed class StartedServer : IDisposable
    {
        public StartedServer()
        {
            ServerConf.UnitTesting = true;

            Dir = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // The temp folder of this test process: the servers' shell channels live under it, so
            // those of other processes on the machine are not listed to the shell.
            string temp = Path.Combine(Dir, "tmp");
            Directory.CreateDirectory(temp);
            mTemp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            string commFile = Path.Combine(Dir, "comm");
            mStopFile = Path.Combine(Dir, "stop");
            File.WriteAllText(commFile, string.Empty);

            Port = FreePort();
            SslPort = FreePort();
            WebAdminPort = FreePort();
            WebAdminSslPort = FreePort();
            GitTcpPort = FreePort();
            GitHttpPort = FreePort();

            mServer = new Thread(() => mExitCode = LoaderApp.Main(new[] {
                "--testmode", "--port=" + Port, "--sslport=" + SslPort,
                "--webadminport=" + WebAdminPort, "--webadminsslport=" + WebAdminSslPort,
                "--websocketport=" + FreePort(),
                "--git-tcp-port=" + GitTcpPort, "--git-http-port=" + GitHttpPort,
                "--commfile=" + commFile, "--stopfile=" + mStopFile,
                "--dbpath=" + Path.Combine(Dir, "jet") }));
            mServer.IsBackground = true;
            mServer.Start();

            // The server deletes the communication file once its Init has returned.
            for (int i = 0; i < 600 && File.Exists(commFile) && mServer.IsAlive; i++)
                Thread.Sleep(100);

            if (File.Exists(commFile))
                throw new Exception("The server did not start: exit code " + mExitCode);
        }

        public string Dir { get; }
        public int Port { get; }
        public int SslPort { get; }
        public int WebAdminPort { get; }
        public int WebAdminSslPort { get; }
        public int GitTcpPort { get; }
        public int GitHttpPort { get; }

        // A handler of the running server, called through the network layer as one server calls
        // another, with the credentials of the user the tests run as (NameWorkingMode).
        public T Remote<T>() where T : class
        {
            CmCallContext.Current.SetCredentials(new Credentials(
                new SEID(Environment.UserName, false), SEIDWorkingMode.NameWorkingMode));
            return ServiceLocator.GetRemoteService<T>(
                PlasticServer.ParseForTesting("127.0.0.1:" + Port));
        }

        public int Stop()
        {
            File.WriteAllText(mStopFile, string.Empty);
            mServer.Join(TimeSpan.FromSeconds(60));
            return mExitCode;
        }

        // The server stops on its stop file and Main returns 0.
        public void Dispose()
        {
            if (mServer.IsAlive && Stop() != 0)
                throw new Exception("The server did not stop cleanly: exit code " + mExitCode);
            Environment.SetEnvironmentVariable("TMPDIR", mTemp);
            // Threads of the stopped server may still be closing files under it for a moment.
            for (int i = 0; Directory.Exists(Dir); i++)
            {
                try
                {
                    Directory.Delete(Dir, true);
                }
                catch (IOException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        readonly Thread mServer;
        readonly string mStopFile;
        readonly string mTemp;
        int mExitCode = -1;
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<StartedServer>
    {
    }
}
