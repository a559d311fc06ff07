/*
 * Checks that the Trac issue tracker plug, configured by JSON with the local XML-RPC server's URL
 * and its matching user and password, reads ticket 7's status and then changes it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;
using TracServer;
using Xunit;

namespace Server.Tests.DevOps
{
    public class TracPlugTests
    {
        [Fact]
        public async Task TracPlugReadsAndChangesATicketStatus()
        {
            using (TracXmlRpcStandIn server = new TracXmlRpcStandIn("ann", "secret"))
            {
                // Ticket 7 starts with status "new", which the first read must return.
                server.AddTicket(7, new Dictionary<string, string>
                    { { "summary", "Fix it" }, { "status", "new" } });

                IIssueTrackerPlug plug = Codice.CM.Server.Devops.TracPlug.Build(
                    "{\"url\":\"" + server.BaseUrl + "\",\"user\":\"ann\",\"password\":\"secret\"}",
                    new SemaphoreSlim(1));

                Assert.Equal("new", await plug.GetIssueFieldValue("", "7", "status"));

                await plug.SetIssueFieldValue("", "7", "status", "closed");

                // A second read of the same field shows that the set took effect on the server's
                // ticket.
                Assert.Equal("closed", await plug.GetIssueFieldValue("", "7", "status"));
            }
        }
    }
}
