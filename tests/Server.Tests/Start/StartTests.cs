using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
using PlasticPipe;
using Xunit;

// The server's settings and its per-call security hooks are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests.Start
{
    public class StartTests
    {
        // The start as LoaderApp.Main runs it in its smoke-test mode, behind the licence check:
        // ServerConf.UnitTesting is the code's own test path, and it loads the unit-testing licence.
        [Fact]
        public void TestModeStartsListensServesACallAndStopsOnTheStopFile()
        {
            ServerConf.UnitTesting = true;

            string dir = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string commFile = Path.Combine(dir, "comm");
            string stopFile = Path.Combine(dir, "stop");
            File.WriteAllText(commFile, string.Empty);
            int port = FreePort();

            int exitCode = -1;
            Thread server = new Thread(() => exitCode = LoaderApp.Main(new[] {
                "--testmode", "--port=" + port, "--sslport=" + FreePort(),
                "--commfile=" + commFile, "--stopfile=" + stopFile,
                "--dbpath=" + Path.Combine(dir, "jet") }));
            server.IsBackground = true;
            server.Start();

            try
            {
                // The server deletes the communication file once Init has returned.
                for (int i = 0; i < 600 && File.Exists(commFile) && server.IsAlive; i++)
                    Thread.Sleep(100);
                Assert.False(File.Exists(commFile), "the server did not start: exit code " + exitCode);

                CmCallContext.Current.SetCredentials(new Credentials(
                    new SEID(Environment.UserName, false), SEIDWorkingMode.NameWorkingMode));
                IRepositoryHandler repositories = ServiceLocator.GetRemoteService<IRepositoryHandler>(
                    PlasticServer.ParseForTesting("127.0.0.1:" + port));

                string name = "start" + Guid.NewGuid().ToString("N").Substring(0, 8);
                repositories.CreateRepository(name, RepositoryType.VCS);

                Assert.Contains(name, repositories.GetRepositoryList(RepositoryType.VCS).Select(r => r.Name));
            }
            finally
            {
                File.WriteAllText(stopFile, string.Empty);
                server.Join(TimeSpan.FromSeconds(60));
            }

            Assert.Equal(0, exitCode);
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
