/*
 * Checks that the Slack notifier plug, built from JSON config holding only a token, delivers one
 * message to a channel written with a leading '#' and to a user written as an email address, and
 * that each lands under the id the local server registered for it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;
using SlackServer;
using Xunit;

namespace Server.Tests.DevOps
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, and the test below changes the
    /// static SlackNotification.ApiBaseUri that other tests may also read.
    /// </summary>
    [Collection("SlackApiBaseUri")]
    public class SlackPlugTests
    {
        [Fact]
        public async Task SlackPlugPostsAMessageToAChannelAndAUser()
        {
            // Kept so the finally block can put the static address back after this server is
            // disposed.
            Uri apiBaseUri = global::SlackPlug.SlackNotification.ApiBaseUri;

            using (SlackWebApiStandIn server = new SlackWebApiStandIn("xoxb-1"))
            {
                server.AddChannel("C0000001", "builds");
                server.AddUser("U0000002", "ann", "ann@example.com");
                // Requests from the plug go to the local server, under the same API path the
                // server serves.
                global::SlackPlug.SlackNotification.ApiBaseUri =
                    new Uri(server.BaseUrl + SlackWebApiStandIn.API_PATH);

                try
                {
                    INotifierPlug plug = Codice.CM.Server.Devops.SlackPlug.Build(
                        "{\"slackToken\":\"xoxb-1\"}", new SemaphoreSlim(1));

                    await plug.NotifyMessage(
                        "main is green", new List<string> { "#builds", "ann@example.com" });

                    Assert.Equal(new[] { "main is green" }, server.GetMessages("C0000001"));
                    // Both targets get the message from a single NotifyMessage call, which reaches
                    // each recipient by its id.
                    Assert.Equal(new[] { "main is green" }, server.GetMessages("U0000002"));
                }
                finally
                {
                    global::SlackPlug.SlackNotification.ApiBaseUri = apiBaseUri;
                }
            }
        }
    }
}
