/*
 * Builds plugs in process through PlugInstances and checks both a working build and the
 * configurations it refuses. A Slack plug built from its config is registered under the config's
 * name and delivers a message to a SlackWebApiStandIn server. That server is reached by swapping
 * the static Slack API address for the length of the test and restoring it afterwards. A theory
 * feeds in configurations that must be refused and checks that nothing stays registered after the
 * throw. Every build goes through one helper that passes AllowedInternalNetworks.None, which is
 * why the loopback addresses in the theory are rejected.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;
using Codice.CM.Server.Net;
using SlackServer;
using Xunit;

namespace Server.Tests.DevOps
{
    // In-process DevOps (EnableCloudDevOps): PlugInstanceService builds each configured plug
    // through PlugInstances.BuildAndRegisterPlugInstanceFromConfig and the server finds it by name.
    [Collection("SlackApiBaseUri")]
    public class PlugInstancesTests
    {
        [Fact]
        public async Task ASlackPlugBuiltFromItsConfigNotifiesThroughItsStandIn()
        {
            // The current address is saved to be restored in the finally block, because other
            // tests in the collection read the same static value.
            Uri apiBaseUri = global::SlackPlug.SlackNotification.ApiBaseUri;

            using (SlackWebApiStandIn server = new SlackWebApiStandIn("xoxb-1"))
            using (HttpClient httpClient = new HttpClient())
            {
                server.AddChannel("C0000001", "builds");
                global::SlackPlug.SlackNotification.ApiBaseUri =
                    new Uri(server.BaseUrl + SlackWebApiStandIn.API_PATH);
                try
                {
                    PlugInstances plugs = new PlugInstances();
                    // The config's token matches the one the server was built with, so the notify
                    // call below succeeds.
                    Build(plugs, "slack", PlugType.Notifier, "{\"slackToken\":\"xoxb-1\"}", httpClient);

                    // The plug is registered under PlugConfig.Name, 'myplug', not under its kind,
                    // 'slack'.
                    Assert.Equal(new[] { "myplug" }, plugs.GetRegisteredPlugs());
                    await plugs.GetNotifierPlug("myplug").NotifyMessage(
                        "main is green", new List<string> { "#builds" });

                    // The '#builds' name reached the channel with id C0000001 that was added under
                    // that name above.
                    Assert.Equal(new[] { "main is green" }, server.GetMessages("C0000001"));
                }
                finally
                {
                    global::SlackPlug.SlackNotification.ApiBaseUri = apiBaseUri;
                }
            }
        }

        // Without CloudDevOpsAllowedInternalNetworks an in-process plug may not reach an internal
        // host; each plug needs its own type; hal needs its organization on the halbot allow-list;
        // plugs that only run as processes, and names in another case, are not built.
        [Theory]
        [InlineData("jira", PlugType.IssueTracker, "{\"url\":\"http://127.0.0.1:1/\",\"user\":\"a\",\"password\":\"b\"}",
            "The url of the plug 'myplug' must point to a public host")]
        [InlineData("email", PlugType.Notifier, "{\"smtpServer\":\"127.0.0.1\"}",
            "The smtpServer of the plug 'myplug' must be a public host")]
        [InlineData("slack", PlugType.IssueTracker, "{\"slackToken\":\"xoxb-1\"}",
            "Slack plug need to be notifier type.")]
        [InlineData("hal", PlugType.ContinuousIntegration, "{}", "Plug instance not supported: hal")]
        [InlineData("webhook", PlugType.Notifier, "{}", "webhook plug instance not supported")]
        [InlineData("Jira", PlugType.IssueTracker, "{}", "Plug instance not supported")]
        public void APlugThatCannotRunInProcessIsNotRegistered(
            string plug, PlugType type, string configuration, string error)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                PlugInstances plugs = new PlugInstances();

                // ThrowsAny is used because the refusals differ in exception type, and Contains is
                // used because a message may carry more text around the expected part.
                Exception e = Assert.ThrowsAny<Exception>(
                    () => Build(plugs, plug, type, configuration, httpClient));

                Assert.Contains(error, e.Message);
                // A build that throws leaves the registry empty; no partly built plug is kept.
                Assert.Empty(plugs.GetRegisteredPlugs());
            }
        }

        /// <summary>
        /// Passes id 0, a one-slot throttle and AllowedInternalNetworks.None, so every case here
        /// runs with no internal network allowed.
        /// </summary>
        static void Build(
            PlugInstances plugs, string plug, PlugType type, string configuration, HttpClient httpClient)
        {
            plugs.BuildAndRegisterPlugInstanceFromConfig(
                0,
                new PlugConfig { Name = "myplug", Plug = plug, Type = type, Configuration = configuration },
                new DevOpsThrottle("PlugOperations", 1),
                httpClient,
                AllowedInternalNetworks.None);
        }
    }
}
