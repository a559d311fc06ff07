/*
 * Exercises the Jira issue tracker plug against a JiraStandIn server seeded with one issue and its
 * transitions. The plug is built from a JSON config holding the server's address, user and
 * password, and it is given a one-slot DevOpsThrottle and a shared HttpClient. One test checks
 * that a status value of the form 'status :: resolution' brings the issue to that status and
 * stores the resolution. The other checks that setting a different field leaves the status as it
 * was.
 */
using System.Net.Http;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;
using IssueTrackerServers;
using Xunit;

namespace Server.Tests.DevOps
{
    public class JiraPlugTests
    {
        [Fact]
        public async Task JiraPlugReadsAndChangesAnIssueStatus()
        {
            using (JiraStandIn server = new JiraStandIn("ann", "secret"))
            using (HttpClient httpClient = new HttpClient())
            {
                server.AddIssue("PRJ-7", new TrackerTask { Title = "Fix it", Status = "Open" });
                server.AddTransition("Start", "In Progress");
                server.AddTransition("Resolve", "Done");

                // The issue is added under the key 'PRJ-7', but the plug is asked for project
                // 'PRJ' and number '7', so the assertions only pass if the plug joins the two into
                // that key.
                IIssueTrackerPlug plug = Codice.CM.Server.Devops.JiraPlug.Build(
                    "{\"url\":\"" + server.BaseUrl + "\",\"user\":\"ann\",\"password\":\"secret\"}",
                    new DevOpsThrottle("jira", 1), httpClient);

                Assert.Equal("Open", await plug.GetIssueFieldValue("PRJ", "7", "status"));

                // The value carries the target status and the resolution, separated by ' :: '.
                // 'Done' is the target of the 'Resolve' transition added above, and 'Fixed' is
                // read back from the issue's Resolution.
                await plug.SetIssueFieldValue("PRJ", "7", "status", "Done :: Fixed");

                Assert.Equal("Done", await plug.GetIssueFieldValue("PRJ", "7", "status"));
                Assert.Equal("Fixed", server.GetIssue("PRJ-7").Resolution);
            }
        }

        // A field other than the status is only updated: its value takes no status transition.
        [Fact]
        public async Task JiraPlugLeavesTheStatusWhenAnotherFieldIsSet()
        {
            using (JiraStandIn server = new JiraStandIn("ann", "secret"))
            using (HttpClient httpClient = new HttpClient())
            {
                server.AddIssue("PRJ-7", new TrackerTask { Title = "Fix it", Status = "Open" });
                server.AddTransition("Resolve", "Done");

                IIssueTrackerPlug plug = Codice.CM.Server.Devops.JiraPlug.Build(
                    "{\"url\":\"" + server.BaseUrl + "\",\"user\":\"ann\",\"password\":\"secret\"}",
                    new DevOpsThrottle("jira", 1), httpClient);

                // 'Done' is also the target status of the only transition, which is why the status
                // still reading 'Open' shows that no transition was taken.
                await plug.SetIssueFieldValue("PRJ", "7", "resolution", "Done");

                Assert.Equal("Open", await plug.GetIssueFieldValue("PRJ", "7", "status"));
            }
        }
    }
}
