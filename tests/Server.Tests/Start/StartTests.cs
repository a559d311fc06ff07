using System;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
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

        readonly StartedServer mServer;
    }
}
