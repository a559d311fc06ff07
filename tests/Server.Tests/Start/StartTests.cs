/*
 * Checks that the collection's started server serves a repository call on its plain port and on
 * its SSL port. Each test creates a repository with a random name and looks for it in the list the
 * server returns.
 */
using System;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using PlasticPipe;
using PlasticPipe.Certificates;
using Xunit;

// The server's settings and its per-call security hooks are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests.Start
{
    [Collection("Server")]
    public class StartTests
    {
        public StartTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public void TheStartedServerListensAndServesACall()
        {
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();

            string name = "start" + Guid.NewGuid().ToString("N").Substring(0, 8);
            repositories.CreateRepository(name, RepositoryType.VCS);

            Assert.Contains(name, repositories.GetRepositoryList(RepositoryType.VCS).Select(r => r.Name));
        }

        [Fact]
        public void TheStartedServerServesACallOverSsl()
        {
            // Credentials are set on the current call context before the proxy is made, as Remote
            // does for the plain port.
            CmCallContext.Current.SetCredentials(new Credentials(
                new SEID(Environment.UserName, false), SEIDWorkingMode.NameWorkingMode));
            IRepositoryHandler repositories = ServiceLocator.GetRemoteService<IRepositoryHandler>(
                PlasticServer.ParseForTesting("ssl://127.0.0.1:" + mServer.SslPort));

            string name = "ssl" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The first call may be refused over the server's certificate; after the certificate
            // is installed, the same creation is tried once more, and a second refusal fails the
            // test.
            try
            {
                repositories.CreateRepository(name, RepositoryType.VCS);
            }
            catch (CmServerCertificateException e)
            {
                // The self-signed certificate, until the user accepts it (an earlier test may have).
                ServerCertificateInstaller.InstallServerCertificate(e.Certificate, false);
                repositories.CreateRepository(name, RepositoryType.VCS);
            }
            Assert.Contains(name, repositories.GetRepositoryList(RepositoryType.VCS).Select(r => r.Name));
        }

        readonly StartedServer mServer;
    }
}
