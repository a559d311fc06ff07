using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using BambooServer;
using Codice.CM.Server.Devops;
using IssueTrackerServers;
using SlackServer;
using TracServer;
using Xunit;

namespace Server.Tests.DevOps
{
    // Shares the collection of SlackPlugTests, since both point the static Slack API address
    // at their own stand-in.
    [Collection("SlackApiBaseUri")]
    public class PlugErrorTests
    {
        [Fact]
        public void PlugsRefuseAConfigurationThatLacksAField()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                Exception jira = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.JiraPlug.Build(
                        "{\"user\":\"ann\",\"password\":\"secret\"}",
                        new DevOpsThrottle("jira", 1), httpClient));
                Assert.Equal(
                    "The config cannot be loaded. Error: The field 'serverUrl' must be defined in the config",
                    jira.Message);

                Exception bamboo = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.BambooPlug.Build(
                        "{\"url\":\"http://bamboo.invalid/\",\"password\":\"secret\"}",
                        new SemaphoreSlim(1), httpClient));
                Assert.Equal(
                    "The config cannot be loaded. Error: The field 'user' must be defined in the config",
                    bamboo.Message);

                Assert.Throws<UriFormatException>(() =>
                    Codice.CM.Server.Devops.BambooPlug.Build(
                        "{\"url\":\"bamboo\",\"user\":\"ann\",\"password\":\"secret\"}",
                        new SemaphoreSlim(1), httpClient));

                Exception trac = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.TracPlug.Build(
                        "{\"url\":\"http://trac.invalid\",\"user\":\"ann\",\"password\":\"\"}",
                        new SemaphoreSlim(1)));
                Assert.Equal(
                    "The config cannot be loaded. Error: The field 'password' must be defined in the config",
                    trac.Message);

                Exception slack = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.SlackPlug.Build("null", new SemaphoreSlim(1)));
                Assert.Equal(
                    "The config cannot be loaded. Error: Config 'null' is not valid",
                    slack.Message);
            }
        }

        [Fact]
        public async Task PlugsFailWhenTheServerRefusesTheCredentials()
        {
            Uri apiBaseUri = global::SlackPlug.SlackNotification.ApiBaseUri;

            using (JiraStandIn jiraServer = new JiraStandIn("ann", "secret"))
            using (BambooRestStandIn bambooServer = new BambooRestStandIn("ann", "secret"))
            using (TracXmlRpcStandIn tracServer = new TracXmlRpcStandIn("ann", "secret"))
            using (SlackWebApiStandIn slackServer = new SlackWebApiStandIn("xoxb-1"))
            using (HttpClient httpClient = new HttpClient())
            {
                string wrongCredentials = "\",\"user\":\"ann\",\"password\":\"wrong\"}";

                jiraServer.AddIssue("PRJ-7", new TrackerTask { Title = "Fix it", Status = "Open" });
                IIssueTrackerPlug jira = Codice.CM.Server.Devops.JiraPlug.Build(
                    "{\"url\":\"" + jiraServer.BaseUrl + wrongCredentials,
                    new DevOpsThrottle("jira", 1), httpClient);
                Exception jiraError = await Assert.ThrowsAsync<Exception>(() =>
                    jira.GetIssueFieldValue("PRJ", "7", "status"));
                Assert.StartsWith("Jira answered 401 (Unauthorized)", jiraError.Message);

                tracServer.AddTicket(7, new Dictionary<string, string> { { "status", "new" } });
                IIssueTrackerPlug trac = Codice.CM.Server.Devops.TracPlug.Build(
                    "{\"url\":\"" + tracServer.BaseUrl + wrongCredentials, new SemaphoreSlim(1));
                await Assert.ThrowsAsync<WebException>(() =>
                    trac.SetIssueFieldValue("", "7", "status", "closed"));

                // A 401 counts as retryable: six attempts, then the last error reaches the caller.
                bambooServer.AddPlan("PRJ-CI", variables => true);
                SemaphoreSlim bambooThrottle = new SemaphoreSlim(1);
                IContinuousIntegrationPlug bamboo = Codice.CM.Server.Devops.BambooPlug.Build(
                    "{\"url\":\"" + bambooServer.BaseUrl + "/" + wrongCredentials,
                    bambooThrottle, httpClient);
                HttpRequestException bambooError = await Assert.ThrowsAsync<HttpRequestException>(() =>
                    bamboo.LaunchPlan("PRJ-CI", "br:/main@repo", "build it", null));
                Assert.Equal(HttpStatusCode.Unauthorized, bambooError.StatusCode);
                Assert.Equal(1, bambooThrottle.CurrentCount);

                slackServer.AddChannel("C0000001", "builds");
                global::SlackPlug.SlackNotification.ApiBaseUri =
                    new Uri(slackServer.BaseUrl + SlackWebApiStandIn.API_PATH);
                try
                {
                    INotifierPlug slack = Codice.CM.Server.Devops.SlackPlug.Build(
                        "{\"slackToken\":\"xoxb-wrong\"}", new SemaphoreSlim(1));
                    Exception slackError = await Assert.ThrowsAsync<Exception>(() =>
                        slack.NotifyMessage("main is green", new List<string> { "#builds" }));
                    Assert.EndsWith("invalid_auth", slackError.Message);
                    Assert.Empty(slackServer.GetMessages("C0000001"));
                }
                finally
                {
                    global::SlackPlug.SlackNotification.ApiBaseUri = apiBaseUri;
                }
            }
        }
    }
}
