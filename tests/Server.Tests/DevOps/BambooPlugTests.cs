/*
 * Checks the Bamboo plug against a local BambooRestStandIn server. The plan is registered with a
 * variable check that expects the object spec and the extra "target" variable. The plug is built
 * from a url/user/password JSON string and launches the build. Its status is then read before and
 * after RunQueuedBuilds runs the server's queue.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using BambooServer;
using Codice.CM.Server.Devops;
using Xunit;

namespace Server.Tests.DevOps
{
    public class BambooPlugTests
    {
        [Fact]
        public async Task BambooPlugQueuesABuildAndReadsItsResult()
        {
            using (BambooRestStandIn server = new BambooRestStandIn("ann", "secret"))
            using (HttpClient httpClient = new HttpClient())
            {
                server.AddPlan("PRJ-CI", variables =>
                    variables["plasticscm.objectspec"] == "br:/main/scm7@repo" &&
                    variables["target"] == "release");

                IContinuousIntegrationPlug plug = Codice.CM.Server.Devops.BambooPlug.Build(
                    "{\"url\":\"" + server.BaseUrl + "/\",\"user\":\"ann\",\"password\":\"secret\"}",
                    new SemaphoreSlim(1), httpClient);

                string executionId = await plug.LaunchPlan(
                    "PRJ-CI", "br:/main/scm7@repo", "build it",
                    new Dictionary<string, string> { { "target", "release" } });

                // Until RunQueuedBuilds runs, the launched build is only queued, so the status
                // read right after the launch must report it as unfinished.
                Assert.False((await plug.GetPlanStatus("PRJ-CI", executionId)).IsFinished);

                server.RunQueuedBuilds();

                PlanStatus status = await plug.GetPlanStatus("PRJ-CI", executionId);
                Assert.True(status.IsFinished);
                Assert.True(status.Succeeded);
            }
        }
    }
}
