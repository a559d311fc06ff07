/*
 * Checks how the DevOps plugs (Jira, Bamboo, Trac, Slack, Tts, Hal, Polarion) and the trunk bot
 * configuration fail: on a config that lacks a field, on credentials the server refuses, and on
 * requests a plug cannot serve. Each credentials case builds the plug's own server object with one
 * password, then builds the plug from a config carrying another, so the failure comes from the
 * server's answer. The failures do not share one shape: some are plain Exceptions with fixed
 * messages, and others are the transport's own exception types. The Slack plug reads a static API
 * address, so the test swaps that address and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using BambooServer;
using Codice.CM.Server.Devops;
using IssueTrackerServers;
using SlackServer;
using TracServer;
using TtsServer;
using PolarionWebServices;
using Xunit;

namespace Server.Tests.DevOps
{
    // Shares the collection of SlackPlugTests, since both point the static Slack API address
    // at their own stand-in.
    [Collection("SlackApiBaseUri")]
    public class PlugErrorTests
    {
        /// <summary>
        /// Each plug is given a config that breaks exactly one requirement. The expected message is
        /// the plug's reason placed after the common prefix 'The config cannot be loaded. Error: '.
        /// </summary>
        [Fact]
        public void PlugsRefuseAConfigurationThatLacksAField()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                // This config has no 'url', and the error names the field 'serverUrl', not the
                // JSON key that the working Jira configs use.
                Exception jira = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.JiraPlug.Build(
                        "{\"user\":\"ann\",\"password\":\"secret\"}",
                        new DevOpsThrottle("jira", 1), httpClient));
                Assert.Equal(
                    "The config cannot be loaded. Error: The field 'serverUrl' must be defined in the config",
                    jira.Message);

                // The Bamboo config has a url and a password but no 'user'.
                Exception bamboo = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.BambooPlug.Build(
                        "{\"url\":\"http://bamboo.invalid/\",\"password\":\"secret\"}",
                        new SemaphoreSlim(1), httpClient));
                Assert.Equal(
                    "The config cannot be loaded. Error: The field 'user' must be defined in the config",
                    bamboo.Message);

                // A url without a scheme passes the field check but fails when it becomes a Uri.
                // That UriFormatException reaches the caller as it is, not wrapped in the 'config
                // cannot be loaded' Exception.
                Assert.Throws<UriFormatException>(() =>
                    Codice.CM.Server.Devops.BambooPlug.Build(
                        "{\"url\":\"bamboo\",\"user\":\"ann\",\"password\":\"secret\"}",
                        new SemaphoreSlim(1), httpClient));

                // The password key is present, but an empty value is refused just as a missing
                // field is.
                Exception trac = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.TracPlug.Build(
                        "{\"url\":\"http://trac.invalid\",\"user\":\"ann\",\"password\":\"\"}",
                        new SemaphoreSlim(1)));
                Assert.Equal(
                    "The config cannot be loaded. Error: The field 'password' must be defined in the config",
                    trac.Message);

                // The JSON text 'null' yields no config object at all, and the message quotes the
                // raw config text back.
                Exception slack = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.SlackPlug.Build("null", new SemaphoreSlim(1)));
                Assert.Equal(
                    "The config cannot be loaded. Error: Config 'null' is not valid",
                    slack.Message);

                // The Tts config has a url and a password but no user.
                Exception tts = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.TtsPlug.Build(
                        "{\"url\":\"http://tts.invalid\",\"password\":\"secret\"}", new SemaphoreSlim(1)));
                Assert.Equal(
                    "The config cannot be loaded. Error: The field 'user' must be defined in the config",
                    tts.Message);

                // A numeric field set to 0 counts as missing.
                Exception hal = Assert.Throws<Exception>(() =>
                    Codice.CM.Server.Devops.HalPlug.Build(
                        "{\"halServer\":\"hal\",\"halServerExe\":\"halserver\",\"loggerUrl\":\"http://hal/log\"," +
                        "\"checkConnectionMaxRetries\":0}", new SemaphoreSlim(1)));
                Assert.Equal(
                    "The config cannot be loaded. Error: The field 'checkConnectionMaxRetries' must be defined in the config",
                    hal.Message);
            }
        }

        [Fact]
        public async Task PlugsFailWhenTheServerRefusesTheCredentials()
        {
            // The current address is saved so the finally block around the Slack part can put it
            // back for the other tests in the collection.
            Uri apiBaseUri = global::SlackPlug.SlackNotification.ApiBaseUri;

            using (JiraStandIn jiraServer = new JiraStandIn("ann", "secret"))
            using (BambooRestStandIn bambooServer = new BambooRestStandIn("ann", "secret"))
            using (TracXmlRpcStandIn tracServer = new TracXmlRpcStandIn("ann", "secret"))
            using (SlackWebApiStandIn slackServer = new SlackWebApiStandIn("xoxb-1"))
            using (HttpClient httpClient = new HttpClient())
            {
                // This is the shared tail of every config below. It closes the url string and
                // supplies a password that the servers, built with 'secret', refuse. Each use
                // prepends the opening brace, the 'url' key and the server's address.
                string wrongCredentials = "\",\"user\":\"ann\",\"password\":\"wrong\"}";

                jiraServer.AddIssue("PRJ-7", new TrackerTask { Title = "Fix it", Status = "Open" });
                IIssueTrackerPlug jira = Codice.CM.Server.Devops.JiraPlug.Build(
                    "{\"url\":\"" + jiraServer.BaseUrl + wrongCredentials,
                    new DevOpsThrottle("jira", 1), httpClient);
                Exception jiraError = await Assert.ThrowsAsync<Exception>(() =>
                    jira.GetIssueFieldValue("PRJ", "7", "status"));
                // Jira's error text begins with the HTTP status code and its reason phrase.
                Assert.StartsWith("Jira answered 401 (Unauthorized)", jiraError.Message);

                tracServer.AddTicket(7, new Dictionary<string, string> { { "status", "new" } });
                IIssueTrackerPlug trac = Codice.CM.Server.Devops.TracPlug.Build(
                    "{\"url\":\"" + tracServer.BaseUrl + wrongCredentials, new SemaphoreSlim(1));
                // Trac fails with a raw WebException, not a wrapped Exception. The project is
                // passed empty because the ticket was added by its number alone.
                await Assert.ThrowsAsync<WebException>(() =>
                    trac.SetIssueFieldValue("", "7", "status", "closed"));

                // A 401 counts as retryable: six attempts, then the last error reaches the caller.
                bambooServer.AddPlan("PRJ-CI", variables => true);
                // Bamboo gets a throttle of its own so the test can check afterwards that every
                // retry released its slot.
                SemaphoreSlim bambooThrottle = new SemaphoreSlim(1);
                IContinuousIntegrationPlug bamboo = Codice.CM.Server.Devops.BambooPlug.Build(
                    "{\"url\":\"" + bambooServer.BaseUrl + "/" + wrongCredentials,
                    bambooThrottle, httpClient);
                // After the retries, the last HttpRequestException reaches the caller unwrapped,
                // with the 401 in its StatusCode.
                HttpRequestException bambooError = await Assert.ThrowsAsync<HttpRequestException>(() =>
                    bamboo.LaunchPlan("PRJ-CI", "br:/main@repo", "build it", null));
                Assert.Equal(HttpStatusCode.Unauthorized, bambooError.StatusCode);
                // The count is back at its starting value of 1, so no failed attempt kept the
                // semaphore.
                Assert.Equal(1, bambooThrottle.CurrentCount);

                using (TtsStandIn ttsServer = new TtsStandIn("ann", "secret"))
                {
                    ttsServer.AddTask("7", "Fix it", "Open");
                    IIssueTrackerPlug tts = Codice.CM.Server.Devops.TtsPlug.Build(
                        "{\"url\":\"" + ttsServer.BaseUrl + wrongCredentials, new SemaphoreSlim(1));
                    Exception ttsError = await Assert.ThrowsAsync<Exception>(() =>
                        tts.GetIssueFieldValue("PRJ", "7", "status"));
                    // The Tts plug puts its own wording in front of the status code instead of
                    // passing the HTTP error through.
                    Assert.StartsWith("The task tracking system answered 401", ttsError.Message);
                }

                using (PolarionWebServicesStandIn polarionServer = new PolarionWebServicesStandIn("ann", "secret"))
                {
                    // The Polarion plug is built from the path of a config file, not from a JSON
                    // string, so the config goes into a temp file that the finally block deletes.
                    string config = Path.GetTempFileName();
                    File.WriteAllText(config, "{\"url\":\"" + polarionServer.BaseUrl + wrongCredentials);
                    try
                    {
                        // Here Build itself fails, before any issue call is made, with a message
                        // about authentication. ThrowsAny leaves the exception type open.
                        Exception polarionError = Assert.ThrowsAny<Exception>(() =>
                            Codice.CM.Server.Devops.PolarionPlug.Build(config, new SemaphoreSlim(1)));
                        Assert.Contains("Authentication failed", polarionError.Message);
                    }
                    finally
                    {
                        File.Delete(config);
                    }
                }

                slackServer.AddChannel("C0000001", "builds");
                // The static address is pointed at this server's API path before the plug is built
                // and used.
                global::SlackPlug.SlackNotification.ApiBaseUri =
                    new Uri(slackServer.BaseUrl + SlackWebApiStandIn.API_PATH);
                try
                {
                    INotifierPlug slack = Codice.CM.Server.Devops.SlackPlug.Build(
                        "{\"slackToken\":\"xoxb-wrong\"}", new SemaphoreSlim(1));
                    Exception slackError = await Assert.ThrowsAsync<Exception>(() =>
                        slack.NotifyMessage("main is green", new List<string> { "#builds" }));
                    // Slack's refusal is reported as the API's error code at the end of the
                    // message, not as an HTTP status.
                    Assert.EndsWith("invalid_auth", slackError.Message);
                    // The refused token posted nothing to the channel.
                    Assert.Empty(slackServer.GetMessages("C0000001"));
                }
                finally
                {
                    // The address is restored in finally so that a failed assertion does not leave
                    // later tests posting to a server that has been disposed.
                    global::SlackPlug.SlackNotification.ApiBaseUri = apiBaseUri;
                }
            }
        }

        // The tts plug changes only a task's status, and a release needs its project; a release
        // made of tasks lists them back from its page.
        [Fact]
        public async Task TheTtsPlugChangesOnlyTheStatusAndReadsBackTheTasksOfARelease()
        {
            using (TtsStandIn server = new TtsStandIn("ann", "secret"))
            {
                server.AddTask("7", "Fix it", "Open");
                IIssueTrackerPlug plug = Codice.CM.Server.Devops.TtsPlug.Build(
                    "{\"url\":\"" + server.BaseUrl + "\",\"user\":\"ann\",\"password\":\"secret\"}",
                    new SemaphoreSlim(1));

                // Setting 'title' is refused with a fixed message, not with an error from the
                // server.
                Exception title = await Assert.ThrowsAsync<Exception>(() =>
                    plug.SetIssueFieldValue("PRJ", "7", "title", "Fixed"));
                Assert.Equal("Only the status field can be updated at the moment.", title.Message);
                // A project made only of a space counts as missing, so blank projects are refused
                // as well as empty ones.
                Exception project = await Assert.ThrowsAsync<Exception>(() =>
                    plug.CreateRelease(" ", "1.0", "first", new List<string> { "7" }));
                Assert.Equal("A release needs the project it belongs to.", project.Message);

                // The list names task 7 twice and task 9, which the server was never given.
                await plug.CreateRelease("PRJ", "1.0", "first", new List<string> { "7", "9", "7" });

                // The tasks are read back as 7 then 9: the repeated 7 is listed once, in the order
                // first seen, and the unknown 9 is kept.
                Assert.Equal(new[] { "7", "9" }, await plug.GetReleaseTasks("PRJ", "1.0"));
            }
        }

        // An unknown plan is not launched (-1), and an execution the plug never launched reads as
        // finished and failed, so a poller does not wait on it.
        [Fact]
        public async Task TheHalPlugRefusesAnUnknownPlanAndFailsAnUnknownExecution()
        {
            // Every numeric field is set to 1, because a 0 would be refused as missing (see the
            // config test above).
            IContinuousIntegrationPlug plug = Codice.CM.Server.Devops.HalPlug.Build(
                "{\"halServer\":\"hal\",\"halServerExe\":\"halserver\",\"loggerUrl\":\"http://hal/log\"," +
                "\"checkConnectionMaxRetries\":1,\"checkConnectionRetryWaitMilliseconds\":1,\"maxTestsFailuresThreshold\":1," +
                "\"defaultHardRetriesForTaskTests\":1,\"defaultHardRetriesForReleaseTests\":1," +
                "\"minFreeSpaceRequiredAuxFolderMegaBytes\":1,\"minFreeSpaceRequiredServerReleaseFolderMegaBytes\":1," +
                "\"plasticCliExe\":\"cm\"}", new SemaphoreSlim(1));

            // The launch returns the string '-1' and does not throw.
            Assert.Equal("-1", await plug.LaunchPlan("no-such-plan", "cs:1@repo", "", new Dictionary<string, string>()));

            // '99' is an execution id this plug instance never returned from a launch.
            PlanStatus status = await plug.GetPlanStatus("upgrade-server", "99");
            Assert.True(status.IsFinished);
            Assert.False(status.Succeeded);
            Assert.Equal("unknown id", status.Explanation);
        }

        // A failed connection check keeps a hal task unacceptable when a later phase only warns.
        [Fact]
        public void AHalTaskWhoseConnectionCheckFailedIsNotAcceptableAfterAWarning()
        {
            // Incidents is checked on its own, without any plug. The CheckHosts connection check
            // is recorded as failed (false), and then a WARNING is recorded on a later test phase.
            global::HalPlug.Plans.Incidents incidents = new global::HalPlug.Plans.Incidents();
            incidents.AddCheckConnIncident(global::HalPlug.Plans.Phase.CheckHosts, false);
            incidents.AddIncident(global::HalPlug.Plans.Phase.TestStage1PlasticLong,
                global::HalPlug.Plans.IncidentSeverity.WARNING);

            Assert.False(incidents.IsAcceptableTask());
        }

        // A work item Polarion does not have is named in the error.
        [Fact]
        public async Task ThePolarionPlugNamesAWorkItemThatDoesNotExist()
        {
            using (PolarionWebServicesStandIn server = new PolarionWebServicesStandIn("ann", "secret"))
            {
                // As in the credentials test, the config goes into a temp file whose path Build
                // reads. This time the credentials match the server's.
                string config = Path.GetTempFileName();
                File.WriteAllText(config, "{\"url\":\"" + server.BaseUrl + "\",\"user\":\"ann\",\"password\":\"secret\"}");
                try
                {
                    IIssueTrackerPlug plug = Codice.CM.Server.Devops.PolarionPlug.Build(config, new SemaphoreSlim(1));

                    // The plug builds fine. Only the read of work item 9, never added to the
                    // server, fails.
                    Exception e = await Assert.ThrowsAsync<Exception>(() => plug.GetIssueFieldValue("PRJ", "9", "status"));

                    // The message names both the work item number and its project.
                    Assert.Equal("Workitem 9 not found in project PRJ.", e.Message);
                }
                finally
                {
                    File.Delete(config);
                }
            }
        }

        // The trunk bot needs at least one of its two filters, and a CI plug needs its plan.
        [Theory]
        [InlineData("false", "\"plug\":\"bamboo\",\"plan\":\"PRJ-CI\"",
            "The trunk bot needs the branch attribute filter, the code review filter or both.")]
        [InlineData("true", "\"plug\":\"bamboo\"", "The field 'ci_group.plan' must be defined in the config")]
        public void TheTrunkBotRefusesAConfigurationItCannotWorkWith(string attributeFilter, string ci, string error)
        {
            // In the first case the branch attribute filter is off and no code review filter is
            // given, so neither filter is on. In the second case the filter is on, but ci_group
            // has its plug and no plan.
            Exception e = Assert.Throws<Exception>(() => TrunkBot.Configuration.TrunkBotConfiguration.BuildFromString(
                "{\"repository\":\"code\",\"trunk_branch\":\"/main\",\"bot_user\":\"key\"," +
                "\"plastic_group\":{\"is_branch_attr_filter_enabled\":" + attributeFilter + "," +
                "\"status_attribute_group\":{\"name\":\"status\",\"resolved_value\":\"resolved\"," +
                "\"testing_value\":\"testing\",\"failed_value\":\"failed\",\"merged_value\":\"merged\"}}," +
                "\"ci_group\":{" + ci + "}}"));

            // For the missing plan, the error gives the dotted path 'ci_group.plan' of the nested
            // field.
            Assert.Equal(error, e.Message);
        }
    }
}
