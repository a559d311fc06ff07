/*
 * Runs a whole server with cloud DevOps in one process and drives it through its web API.
 * CloudDevOpsServer is a shared fixture: it starts local Jira, TTS, Bamboo, Jenkins, TeamCity,
 * Slack and SMTP servers, stores plug and mergebot configurations in the devops folder, and then
 * starts the server on a background thread. Each test calls the API with a user API key that
 * exists only for that call. The tests make repositories, set attributes and reviews, run queued
 * builds and poll until the bots react. CloudDevOpsServerLast moves this collection to the end of
 * the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Loader;
using Codice.CM.Server;
using Codice.CM.Server.Devops;
using BambooServer;
using ConflictsBot;
using IssueTrackerServers;
using JenkinsServer;
using Newtonsoft.Json.Linq;
using Server.Tests.Start;
using Server.Tests.WebAdmin;
using SlackServer;
using SmtpServer;
using TeamCityServer;
using TtsServer;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCollectionOrderer("Server.Tests.DevOps.CloudDevOpsServerLast", "Server.Tests")]

namespace Server.Tests.DevOps
{
    // In-process DevOps from the start: a server started as StartedServer starts it, but with
    // EnableCloudDevOps and 127.0.0.1 among its allowed internal networks, builds the plugs stored
    // under its devops folder (PlugInstanceService) and the web API reaches them by name.
    [Collection("CloudDevOpsServer")]
    public class CloudDevOpsTests
    {
        /// <summary>
        /// xunit gives every test class in the CloudDevOpsServer collection the same fixture
        /// instance, so one server start serves all these tests, and repositories or bots a test
        /// leaves behind are seen by later ones.
        /// </summary>
        public CloudDevOpsTests(CloudDevOpsServer server)
        {
            mServer = server;
        }

        /// <summary>
        /// PlugNames maps the short key to the unique name that SavePlug stored, e.g. "jira" to
        /// "jira" followed by eight hex digits, and both trackers are reached through the same
        /// issues route.
        /// </summary>
        [Theory]
        [InlineData("jira")]
        [InlineData("tts")]
        public async Task TheWebApiReadsAndChangesAnIssueThroughAnIssueTrackerPlugBuiltAtTheStart(string plug)
        {
            await WithWebApi(async (http, api) =>
            {
                string status = api + "issues/" + mServer.PlugNames[plug] + "/PRJ/7/status";

                // The fixture creates issue PRJ-7 and TTS task 7 in Open status, so this first
                // read shows the plug reaches the tracker before anything changes it.
                Assert.Contains("\"Open\"", await http.GetStringAsync(status));

                // The PUT moves the status to Done, and the GET after it reads the value back
                // through the plug, so a success code on its own is not taken as proof.
                HttpResponseMessage set = await http.PutAsync(status, new StringContent(
                    "{\"newValue\":\"Done\"}", Encoding.UTF8, "application/json"));
                Assert.True(set.IsSuccessStatusCode, await set.Content.ReadAsStringAsync());
                Assert.Contains("\"Done\"", await http.GetStringAsync(status));
            });
        }

        /// <summary>
        /// Each case pairs a CI plug with the plan, job or build type that the fixture registered
        /// on its server, each with a check that expects the object spec br:/main/scm7@repo sent
        /// below.
        /// </summary>
        [Theory]
        [InlineData("bamboo", "PRJ-CI")]
        [InlineData("jenkins", "app")]
        [InlineData("teamcity", "Prj_Ci")]
        public async Task TheWebApiLaunchesAPlanAndReadsItsResultThroughACiPlugBuiltAtTheStart(
            string plug, string plan)
        {
            await WithWebApi(async (http, api) =>
            {
                string ci = api + "ci/" + mServer.PlugNames[plug] + "/";
                HttpResponseMessage launch = await http.PostAsync(ci + plan, new StringContent(
                    "{\"objectSpec\":\"br:/main/scm7@repo\",\"comment\":\"build it\"}",
                    Encoding.UTF8, "application/json"));
                string body = await launch.Content.ReadAsStringAsync();
                Assert.True(launch.IsSuccessStatusCode, body);
                // The launch answers with a JSON object whose value field is the execution id, and
                // that id becomes the last segment of the status URL, e.g. .../ci/<plug
                // name>/PRJ-CI/<id>.
                string status = ci + plan + "/" + (string)JObject.Parse(body)["value"];

                // Builds stay queued until this plug's RunQueuedBuilds entry runs them, so the
                // first read must report an unfinished build.
                Assert.False(Read(await http.GetStringAsync(status), "isFinished"));

                // RunQueuedBuilds has entries only for bamboo, jenkins and teamcity; the hal test
                // below polls instead.
                mServer.RunQueuedBuilds[plug]();

                body = await http.GetStringAsync(status);
                Assert.True(Read(body, "isFinished"));
                Assert.True(Read(body, "succeeded"));
            });
        }

        // The hal plug runs its server-upgrade plan through the Hal client; the plan's status
        // carries the build's URL that the client gives.
        [Fact]
        public async Task TheWebApiRunsAPlanThroughTheHalPlugBuiltAtTheStart()
        {
            await WithWebApi(async (http, api) =>
            {
                // The hal plan name upgrade-server comes right after the plug name, and the launch
                // sends a changeset spec and an empty properties object.
                string ci = api + "ci/" + mServer.PlugNames["hal"] + "/upgrade-server";
                HttpResponseMessage launch = await http.PostAsync(ci, new StringContent(
                    "{\"objectSpec\":\"cs:7@repo\",\"comment\":\"upgrade\",\"properties\":{}}",
                    Encoding.UTF8, "application/json"));
                string body = await launch.Content.ReadAsStringAsync();
                Assert.True(launch.IsSuccessStatusCode, body);
                string status = ci + "/" + (string)JObject.Parse(body)["value"];

                // The Hal client finishes on its own, so the status is polled up to 100 times at
                // 100 ms each, about ten seconds; the assignment inside the condition keeps the
                // last body for the asserts that follow.
                for (int i = 0; i < 100 && !Read(body = await http.GetStringAsync(status), "isFinished"); i++)
                    await Task.Delay(100);

                Assert.True(Read(body, "succeeded"), body);
                // GetValue with OrdinalIgnoreCase matches explanation whatever casing the
                // serializer gives the property name, as Read does for the booleans.
                Assert.StartsWith("http://hal.example.com/builds/task/",
                    (string)JObject.Parse(body).GetValue("explanation", StringComparison.OrdinalIgnoreCase));
            });
        }

        [Theory]
        [InlineData("slack", "#builds")]
        [InlineData("email", "ann@example.com")]
        public async Task TheWebApiNotifiesThroughANotifierPlugBuiltAtTheStart(string plug, string recipient)
        {
            await WithWebApi(async (http, api) =>
            {
                // The notify body carries the message and a recipients array that holds only this
                // case's recipient.
                HttpResponseMessage notify = await http.PostAsync(api + "notify/" + mServer.PlugNames[plug],
                    new StringContent(new JObject(new JProperty("message", "main is green"),
                        new JProperty("recipients", new JArray(recipient))).ToString(),
                        Encoding.UTF8, "application/json"));
                Assert.True(notify.IsSuccessStatusCode, await notify.Content.ReadAsStringAsync());
            });

            // These checks run after WithWebApi has returned, so the notify call has finished; the
            // fixture gave the builds channel the id C0000001, so "#builds" is expected to land
            // there.
            if (plug == "slack")
            {
                Assert.Equal(new[] { "main is green" }, mServer.Slack.GetMessages("C0000001"));
                return;
            }

            // The email plug must have delivered exactly one message to the fixture's SMTP server,
            // addressed only to the recipient and with the text somewhere in its data.
            SmtpStandIn.Message mail = Assert.Single(mServer.Smtp.GetMessages());
            Assert.Equal(new[] { recipient }, mail.Recipients);
            Assert.Contains("main is green", mail.Data);
        }

        // The trunk bot stored before the start works as the user of its API key: once a review
        // of a task branch is reviewed, it merges the branch into a shelve, has the CI plug's plan
        // build the shelve, checks the merge in on main and marks the branch merged.
        [Fact]
        public async Task TheTrunkBotBuiltAtTheStartMergesAReviewedBranchIntoMain()
        {
            await WithWebApi(async (http, api) =>
            {
                // The repository name is the one stored in the trunk bot's configuration, so the
                // bot's repository only exists from this call on; status is the attribute its
                // plastic_group names.
                string repo = await NewRepositoryWithTaskBranch(http, api, mServer.TrunkBotRepository, "task1", "status");

                // The review is created already in Reviewed status, so no separate status change
                // is needed before the approved-review filter lets the branch through.
                await Send(http, HttpMethod.Post, repo + "/codereview", "{\"title\":\"Check task1\"," +
                    "\"status\":\"Reviewed\",\"object\":{\"type\":\"Branch\",\"spec\":\"/main/task1\"}}");

                string status = repo + "/attributes/status/branch/main/task1";
                // Up to 300 rounds of 100 ms each: every round runs the Bamboo builds queued so
                // far, so the PRJ-MERGE build the bot launches on its shelve (an sh: spec, which
                // that plan's check expects) can finish, and then checks whether the status reads
                // merged.
                for (int i = 0; i < 300 && !(await http.GetStringAsync(status)).Contains("merged"); i++)
                {
                    mServer.Bamboo.RunQueuedBuilds();
                    await Task.Delay(100);
                }

                Assert.Equal("merged", (string)JObject.Parse(await http.GetStringAsync(status))["value"]);
                // The task branch added /doc, so finding it among main's items shows the merge was
                // checked in on main, not only that the attribute changed.
                Assert.Contains("\"doc\"", await http.GetStringAsync(repo + "/branch/main/items/"));
            });
        }

        // The conflicts bot stored before the start tries the merge of a resolved task branch into
        // main on a shelve and lists the branch as ready to merge.
        [Fact]
        public async Task TheConflictsBotBuiltAtTheStartFindsAResolvedBranchReadyToMerge()
        {
            await WithWebApi(async (http, api) =>
            {
                // This bot is told about the branch only by the status attribute set to its
                // resolved_value; no code review is made.
                string repo = await NewRepositoryWithTaskBranch(http, api, mServer.ConflictsBotRepository, "task2", "status");

                await Send(http, HttpMethod.Put, repo + "/attributes/status",
                    "{\"targetType\":\"branch\",\"targetName\":\"/main/task2\",\"value\":\"resolved\"}");

                // The ready-to-merge file named after the bot is the signal here, polled for up to
                // 30 seconds.
                for (int i = 0; i < 300 && !File.Exists(mServer.ConflictsBotReadyFile); i++)
                    await Task.Delay(100);

                // The file must hold exactly one line, ending with the branch after a '|'; main
                // must still lack /doc, because this bot only tries the merge on a shelve.
                Assert.EndsWith("|/main/task2", Assert.Single(File.ReadAllLines(mServer.ConflictsBotReadyFile)));
                Assert.DoesNotContain("\"doc\"", await http.GetStringAsync(repo + "/branch/main/items/"));
            });
        }

        // The new mergebot form lists the conflicts bot type that ships beside trunkbot and
        // halbot; a conflicts bot posted through it, with a Slack plug made by its own form as its
        // notifier, is saved with a configuration the bot reads.
        [Fact]
        public void AConflictsBotMadeThroughTheNewMergebotFormIsSavedWithAConfigurationTheBotReads()
        {
            // Random suffixes keep these names apart from any others in the devops folder, which
            // the machine's servers share.
            string slack = "slack" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string name = "conflicts" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // bot_user takes a user API key; it is saved the same way WithWebApi saves its own.
            string botKey = CloudDevOpsServer.SaveUserApiKey();
            MergebotConfig bot = null;
            using AdminPagesTests admin = new AdminPagesTests(mServer.WebAdminPort);
            try
            {
                admin.SetPasswordAndSignIn("s3cret-pass");
                // The new-mergebot page for conflictsbot must name the bot type before anything is
                // posted.
                Assert.Contains("Conflicts bot", admin.Get("/devops/mergebots/new/conflictsbot").Item2);
                // The Slack plug is made first, with StartAutomatically false, so that the bot
                // form below has a plug to name in notifier_group.plug.
                admin.Post("/devops/plugs/new/slack", new Dictionary<string, string> {
                    ["DisplayName"] = slack, ["ApiKey"] = slack, ["StartAutomatically"] = "false",
                    ["slackToken"] = "xoxb-1" });
                // Dotted field names fill the configuration's groups; fixed_recipients is a single
                // string with its entries separated by "; ".
                string dashboard = admin.Post("/devops/mergebots/new/conflictsbot", new Dictionary<string, string> {
                    ["DisplayName"] = name, ["repository"] = "code", ["trunk_branch"] = "/main",
                    ["branch_prefix"] = "task", ["bot_user"] = botKey,
                    ["status_attribute_group.name"] = "status", ["status_attribute_group.resolved_value"] = "resolved",
                    ["status_attribute_group.failed_value"] = "failed", ["notifier_group.plug"] = slack,
                    ["notifier_group.fixed_recipients"] = "#builds; #qa" });

                Assert.Contains(name, dashboard);
                // The bot is read back from storage and parsed by ConflictsBotConfiguration
                // itself, so the test checks what the bot will read, not what the dashboard shows.
                bot = FindMergebotConfig.Find(name, MergebotConfigStorage.LoadAllMergebots(DevopsStoragePath.Get()));
                Assert.Equal("conflictsbot", bot.Type);
                ConflictsBotConfiguration config = ConflictsBotConfiguration.BuildFromString(bot.Configuration, null, null);
                // A value-tuple comparison checks eight fields in one assertion; the next line
                // requires "#builds; #qa" to come back as two trimmed recipients.
                Assert.Equal(("code", "/main", "task", botKey, "status", "resolved", "failed", slack),
                    (config.Repository, config.TrunkBranch, config.BranchPrefix, config.PlasticBotUserToken,
                     config.StatusAttributeName, config.ResolvedValue, config.FailedValue, config.NotifierPlugName));
                Assert.Equal(new[] { "#builds", "#qa" }, config.FixedRecipients);
            }
            finally
            {
                // Cleanup runs whether or not the asserts passed: the Slack plug is stopped before
                // its configuration is deleted, then the connection key files for the plug (by its
                // name) and for the bot (by its ApiKey, only when the bot was loaded) are removed.
                ServiceGarage.Get().GetDevopsPlugService().StopPlug(0, slack);
                MergebotConfigStorage.DeleteMergebot(DevopsStoragePath.Get(), name);
                PlugConfigStorage.DeletePlug(DevopsStoragePath.Get(), slack);
                File.Delete(new ConnApiKeyFolder(DevopsStoragePath.Get()).GetFilePath(0, slack));
                if (bot != null)
                    File.Delete(new ConnApiKeyFolder(DevopsStoragePath.Get()).GetFilePath(0, bot.ApiKey));
                File.Delete(CloudDevOpsServer.UserApiKeyFile(botKey));
            }
        }

        // Halbot, allowed by the server's halbot allow-list and started by the server's mergebot
        // service once its repository exists, takes a resolved task branch whose Jira task is
        // resolved, merges it into main (its build plan skipped by the branch's skip attribute)
        // and marks the branch and the task merged.
        [Fact]
        public async Task HalbotBuiltAtTheStartMergesAResolvedTaskBranchIntoMain()
        {
            await WithWebApi(async (http, api) =>
            {
                // The halbot configuration names the skipplan and buildnumber attributes as well,
                // so they are created together with status.
                string repo = await NewRepositoryWithTaskBranch(
                    http, api, mServer.HalBotRepository, "task8", "status", "skipplan", "buildnumber");
                IDevopsMergebotService mergebots = ServiceGarage.Get().GetDevopsMergebotService();
                // The fixture saves HalBot with Start = false, so it runs only when a test starts
                // it; the assert requires it to be listed as running before any attribute is set.
                mergebots.StartMergebot(0, string.Empty, mServer.HalBot);
                Assert.Contains(mServer.HalBot, mergebots.GetRunningMergebots(0));

                // skipplan is set before status, because once status reads resolved the bot may
                // take the branch at any moment.
                await Send(http, HttpMethod.Put, repo + "/attributes/skipplan",
                    "{\"targetType\":\"branch\",\"targetName\":\"/main/task8\",\"value\":\"true\"}");
                await Send(http, HttpMethod.Put, repo + "/attributes/status",
                    "{\"targetType\":\"branch\",\"targetName\":\"/main/task8\",\"value\":\"resolved\"}");

                string status = repo + "/attributes/status/branch/main/task8";
                // Up to 600 rounds of 100 ms each, about a minute, for the bot to merge the branch
                // and set its status to merged.
                for (int i = 0; i < 600 && !(await http.GetStringAsync(status)).Contains("merged"); i++)
                    await Task.Delay(100);

                Assert.Equal("merged", (string)JObject.Parse(await http.GetStringAsync(status))["value"]);
                Assert.Contains("\"doc\"", await http.GetStringAsync(repo + "/branch/main/items/"));
                // The fixture created PRJ-8 in Resolved status with an owner, and halbot's
                // statuses map merged to Done, so the issue must now read Done.
                Assert.Equal("Done", mServer.Jira.GetIssue("PRJ-8").Status);
                mergebots.StopMergebot(0, mServer.HalBot);
            });
        }

        // Halbot listens for commands through Slack's Socket Mode: a mention of it in a channel is
        // acknowledged and answered in the channel.
        [Fact]
        public async Task HalbotAnswersACommandMentionedInSlack()
        {
            IDevopsMergebotService mergebots = ServiceGarage.Get().GetDevopsMergebotService();
            // A channel named hal with id C0000002 is added here, so that the bot's answer can be
            // read from it.
            mServer.Slack.AddChannel("C0000002", "hal");
            // The Socket Mode connection count taken before the start lets the loop below tell
            // when the bot has opened its own connection.
            int connections = mServer.Slack.SocketModeConnections;
            mergebots.StartMergebot(0, string.Empty, mServer.HalBot);
            try
            {
                // The hello comes 200 ms after the connection.
                for (int i = 0; i < 100 && mServer.Slack.SocketModeConnections == connections; i++)
                    await Task.Delay(100);
                // Half a second more than the 200 ms hello, so that the bot is listening before
                // the mention is sent.
                await Task.Delay(500);

                // UHAL is the botUid in halbot's slackbotCommandListenerGroup, and ping is the
                // command that follows the mention.
                mServer.Slack.MentionApp("C0000002", "U0000003", "<@UHAL> ping");

                for (int i = 0; i < 100 && mServer.Slack.GetMessages("C0000002").Count == 0; i++)
                    await Task.Delay(100);
                Assert.StartsWith("Well yes, I'm here!", Assert.Single(mServer.Slack.GetMessages("C0000002")));
                // Exactly one envelope, the one that carried the mention, must have been
                // acknowledged.
                Assert.Single(mServer.Slack.GetAcknowledgedEnvelopes());
            }
            finally
            {
                // The bot is stopped in finally, so it is left stopped whichever assert fails; the
                // other halbot test starts it itself.
                mergebots.StopMergebot(0, mServer.HalBot);
            }
        }

        // A bot whose user API key does not exist is not started, and a name with no stored
        // configuration is refused.
        [Fact]
        public void TheMergebotServiceStartsNoBotWithoutItsUserKeyOrItsConfiguration()
        {
            IDevopsMergebotService mergebots = ServiceGarage.Get().GetDevopsMergebotService();
            string name = "trunkbot" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The stored configuration names a bot_user key that has no key file under
            // config/apikeys/user, so the start has no user to work as.
            MergebotConfigStorage.SaveMergebot(DevopsStoragePath.Get(), new MergebotConfig {
                Name = name, Type = "trunkbot", ApiKey = "", Start = false,
                Configuration = mServer.TrunkBotConfiguration(mServer.TrunkBotRepository, "no-such-key") });
            try
            {
                // For a missing user key the start returns without throwing; the only sign is that
                // the bot is absent from the running list.
                mergebots.StartMergebot(0, string.Empty, name);

                Assert.DoesNotContain(name, mergebots.GetRunningMergebots(0));
                // A name with no stored configuration throws a plain Exception, and its exact
                // message is checked.
                Exception e = Assert.Throws<Exception>(() => mergebots.StartMergebot(0, string.Empty, "nosuchbot"));
                Assert.Equal("The mergebot nosuchbot cannot be started because its configuration cannot be found.", e.Message);
            }
            finally
            {
                MergebotConfigStorage.DeleteMergebot(DevopsStoragePath.Get(), name);
            }
        }

        // A repository with the given attributes, a directory on main and a task branch off it
        // that adds another: its URL in the web API.
        static async Task<string> NewRepositoryWithTaskBranch(
            HttpClient http, string api, string repository, string branch, params string[] attributes)
        {
            // repo is the route used for attributes, branches and reviews; org, under
            // organizations/local, is used to create the repository and for the checkins.
            string repo = api + "repos/" + repository;
            string org = api + "organizations/local/repos/" + repository;
            await Send(http, HttpMethod.Post, api + "organizations/local/repos", "{\"name\":\"" + repository + "\"}");
            foreach (string attribute in attributes)
                await Send(http, HttpMethod.Post, repo + "/attributes", "{\"name\":\"" + attribute + "\",\"comment\":\"\"}");
            // The first checkin on main, from changeset 0, adds /src, and its changesetId becomes
            // the task branch's starting changeset.
            long main = (long)(await Send(http, HttpMethod.Post, org + "/branch/main/checkin",
                Checkin(0, "/src")))["changesetId"];
            await Send(http, HttpMethod.Post, repo + "/branches",
                "{\"name\":\"/main/" + branch + "\",\"changeset\":" + main + "}");
            // The branch goes into the URL with its slash escaped, so /main/task1 becomes
            // main%2Ftask1; its checkin starts from the main changeset and adds /doc, the item the
            // merge tests look for.
            await Send(http, HttpMethod.Post, org + "/branch/main%2F" + branch + "/checkin", Checkin(main, "/doc"));
            return repo;
        }

        /// <summary>
        /// Builds a checkin body that adds the directory dir on top of changeset parent, e.g.
        /// Checkin(0, "/src") gives the comment "add /src" and changesetId 0.
        /// </summary>
        static string Checkin(long parent, string dir)
        {
            return "{\"comment\":\"add " + dir + "\",\"changesetId\":" + parent + ",\"changes\":[{" +
                "\"changeType\":\"added\",\"itemType\":\"dir\",\"path\":\"" + dir + "\"," +
                "\"content\":\"" + Guid.Empty + "\"}]}";
        }

        /// <summary>
        /// Sends JSON with any method and fails the test with the URL and body on a non-success
        /// status. The body is parsed only when it starts with '{'; otherwise the result is an
        /// empty JObject.
        /// </summary>
        static async Task<JObject> Send(HttpClient http, HttpMethod method, string url, string json)
        {
            HttpResponseMessage response = await http.SendAsync(new HttpRequestMessage(method, url) {
                Content = new StringContent(json, Encoding.UTF8, "application/json") });
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, url + ": " + body);
            return body.StartsWith("{") ? JObject.Parse(body) : new JObject();
        }

        // The web API called with a user API key, as the web admin's API keys page stores it.
        async Task WithWebApi(Func<HttpClient, string, Task> calls)
        {
            // Every call gets a new key file that is deleted in finally, so no key outlives the
            // test that made it.
            string key = CloudDevOpsServer.SaveUserApiKey();
            string keyFile = CloudDevOpsServer.UserApiKeyFile(key);
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // The web API reads the key from the Authorization header under the ApiKey
                    // scheme; the calls get the base URL of version 1 of the API on the web admin
                    // port.
                    http.DefaultRequestHeaders.Add("Authorization", "ApiKey " + key);
                    await calls(http, "http://localhost:" + mServer.WebAdminPort + "/api/v1/");
                }
            }
            finally
            {
                File.Delete(keyFile);
            }
        }

        /// <summary>
        /// Reads a boolean property whatever its casing, so isFinished also matches IsFinished.
        /// </summary>
        static bool Read(string json, string name)
        {
            return (bool)JObject.Parse(json).GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        readonly CloudDevOpsServer mServer;
    }

    /// <summary>
    /// Built once for the CloudDevOpsServer collection. The constructor starts the servers the
    /// plugs talk to, stores the plug and bot configurations and starts the server, then waits for
    /// it. Dispose deletes what was stored and stops everything.
    /// </summary>
    public sealed class CloudDevOpsServer : IDisposable
    {
        public CloudDevOpsServer()
        {
            // PRJ-7 starts Open with a Resolve transition to Done for the status test; PRJ-8
            // starts Resolved with an owner for halbot.
            Jira = new JiraStandIn("ann", "secret");
            Jira.AddIssue("PRJ-7", new TrackerTask { Title = "Fix it", Status = "Open" });
            Jira.AddTransition("Resolve", "Done");
            Jira.AddIssue("PRJ-8", new TrackerTask { Title = "Add the docs", Status = "Resolved", Owner = "ann" });
            Tts = new TtsStandIn("ann", "secret");
            Tts.AddTask("7", "Fix it", "Open");
            Bamboo = new BambooRestStandIn("ann", "secret");
            // PRJ-CI checks the branch spec that the CI test sends; PRJ-MERGE accepts any shelve
            // spec, because the shelve the trunk bot builds is not known in advance.
            Bamboo.AddPlan("PRJ-CI", variables => variables["plasticscm.objectspec"] == "br:/main/scm7@repo");
            Bamboo.AddPlan("PRJ-MERGE", variables => variables["plasticscm.objectspec"].StartsWith("sh:"));
            Jenkins = new JenkinsStandIn("ann", "secret");
            // Jenkins and TeamCity check the same object spec, each under its own parameter name.
            Jenkins.AddJob("app", parameters => parameters["PLASTICSCM_OBJECTSPEC"] == "br:/main/scm7@repo");
            TeamCity = new TeamCityStandIn("ann", "secret");
            TeamCity.AddBuildType("Prj_Ci", properties => properties["env.PLASTICSCM_OBJECTSPEC"] == "br:/main/scm7@repo");
            Slack = new SlackWebApiStandIn("xoxb-1", "xapp-1");
            Slack.AddChannel("C0000001", "builds");
            // These Slack base URIs are static, so the old values are kept for Dispose, and both
            // the Slack notifier and halbot are pointed at the local Slack server for as long as
            // the fixture lives.
            mSlackApiBaseUri = global::SlackPlug.SlackNotification.ApiBaseUri;
            global::SlackPlug.SlackNotification.ApiBaseUri = new Uri(Slack.BaseUrl + SlackWebApiStandIn.API_PATH);
            mHalBotSlackBaseUri = global::HalBot.Slack.SlackApi.ApiUris.Base;
            global::HalBot.Slack.SlackApi.ApiUris.Base = new Uri(Slack.BaseUrl);
            Smtp = new SmtpStandIn();
            // Only the CI servers that queue builds get a runner; tests index this dictionary by
            // the short plug key.
            RunQueuedBuilds = new Dictionary<string, Action> {
                { "bamboo", Bamboo.RunQueuedBuilds }, { "jenkins", Jenkins.RunQueuedBuilds },
                { "teamcity", TeamCity.RunQueuedBuilds } };

            ServerConf.UnitTesting = true;
            // The licence manager outlives a server started before in this process, and with the
            // licence it holds the new start would not load the testing licence's user limit into
            // its settings (a limit of 0): the next start loads it anew.
            SecurityManager.License.LicenseManagerFactory.ResetForTesting();
            // A new temporary folder per fixture holds server.conf, the comm and stop files and
            // the database.
            string dir = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            string conf = Path.Combine(dir, "server.conf");
            // The server.conf next to the test binaries is copied with three settings inserted
            // before its closing tag.
            File.WriteAllText(conf, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server.conf"))
                .Replace("</ServerConfigData>",
                    "  <EnableCloudDevOps>true</EnableCloudDevOps>\n" +
                    "  <CloudDevOpsAllowedInternalNetworks>127.0.0.1</CloudDevOpsAllowedInternalNetworks>\n" +
                    "  <HalbotAllowedOrganizations>@NO_ORGANIZATIONS@</HalbotAllowedOrganizations>\n" +
                    "</ServerConfigData>"));

            // The plugs the server builds at its start, stored as the web admin's DevOps pages store them.
            SavePlug("jira", PlugType.IssueTracker, Server(Jira.BaseUrl));
            SavePlug("tts", PlugType.IssueTracker, Server(Tts.BaseUrl));
            // The hal plug runs hal-client from the stubs folder, with every retry count, wait,
            // threshold and free-space minimum set to 1.
            SavePlug("hal", PlugType.ContinuousIntegration, new JObject(
                new JProperty("halClientExe", Path.Combine(StubsFolder(), "HalClient", "hal-client")),
                new JProperty("halServer", "hal.example.com"), new JProperty("halServerExe", "halserver"),
                new JProperty("loggerUrl", "http://hal.example.com/log"), new JProperty("plasticCliExe", "cm"),
                new JProperty("checkConnectionMaxRetries", 1), new JProperty("checkConnectionRetryWaitMilliseconds", 1),
                new JProperty("maxTestsFailuresThreshold", 1), new JProperty("defaultHardRetriesForTaskTests", 1),
                new JProperty("defaultHardRetriesForReleaseTests", 1), new JProperty("minFreeSpaceRequiredAuxFolderMegaBytes", 1),
                new JProperty("minFreeSpaceRequiredServerReleaseFolderMegaBytes", 1)).ToString());
            // Bamboo and TeamCity are given their base URL with a trailing slash, as
            // BambooPlugTests gives it; Jenkins and the trackers are given it without one.
            SavePlug("bamboo", PlugType.ContinuousIntegration, Server(Bamboo.BaseUrl + "/"));
            SavePlug("jenkins", PlugType.ContinuousIntegration, Server(Jenkins.BaseUrl));
            SavePlug("teamcity", PlugType.ContinuousIntegration, Server(TeamCity.BaseUrl + "/"));
            SavePlug("slack", PlugType.Notifier, "{\"slackToken\":\"xoxb-1\"}");
            // The email plug sends through the local SMTP server at its own port.
            SavePlug("email", PlugType.Notifier,
                "{\"smtpServer\":\"127.0.0.1\",\"port\":" + Smtp.Port + ",\"sender\":\"bot@example.com\"}");

            // The trunk bot, stored as the web admin's mergebot pages store it, with the API key
            // of the user the tests run as.
            mBotKey = SaveUserApiKey();
            // Repository names get random suffixes; the repositories themselves are only created
            // by the tests, through NewRepositoryWithTaskBranch.
            TrunkBotRepository = "trunk" + Guid.NewGuid().ToString("N").Substring(0, 8);
            mTrunkBot = "trunkbot" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Start = true lets the server start the trunk bot on its own, even though its
            // repository does not exist until a test creates it.
            MergebotConfigStorage.SaveMergebot(DevopsStoragePath.Get(), new MergebotConfig {
                Name = mTrunkBot, Type = "trunkbot", ApiKey = "", Start = true,
                Configuration = TrunkBotConfiguration(TrunkBotRepository, mBotKey) });
            // Halbot keeps its branch queue per organization, not per bot: a queue left by an
            // earlier run names a repository this server lacks.
            DeleteHalBotQueue();
            HalBotRepository = "hal" + Guid.NewGuid().ToString("N").Substring(0, 8);
            HalBot = "halbot" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // plugName and ciGroup read PlugNames, so the jira and hal plugs must be saved before
            // this call; botUser is the same user key the trunk bot uses.
            MergebotConfigStorage.SaveMergebot(DevopsStoragePath.Get(), new MergebotConfig {
                Name = HalBot, Type = "halbot", ApiKey = "", Start = false,
                Configuration = new JObject(
                    new JProperty("repository", HalBotRepository),
                    new JProperty("plasticGroup", new JObject(
                        new JProperty("botUser", mBotKey), new JProperty("trunkBranch", "/main"),
                        new JProperty("buildNumberAttribute", "buildnumber"), new JProperty("plasticBranchPrefix", "task"),
                        new JProperty("statusAttributeGroup", new JObject(new JProperty("statusAttribute", "status"),
                            new JProperty("resolvedValue", "resolved"), new JProperty("failedValue", "failed"),
                            new JProperty("mergedValue", "merged"))),
                        new JProperty("skipPlanAttributeGroup", new JObject(new JProperty("skipPlanAttribute", "skipplan"))))),
                    new JProperty("issuesGroup", new JObject(new JProperty("jira", new JObject(
                        new JProperty("plugName", PlugNames["jira"]), new JProperty("projectKey", "PRJ"),
                        new JProperty("fields", new JObject(new JProperty("title", "summary"),
                            new JProperty("status", "status"), new JProperty("assigned", "assignee"))),
                        new JProperty("statuses", new JObject(new JProperty("open", "Open"),
                            new JProperty("resolved", "Resolved"), new JProperty("merged", "Done"))))))),
                    new JProperty("ciGroup", new JObject(new JProperty("plug", PlugNames["hal"]))),
                    new JProperty("slackbotCommandListenerGroup", new JObject(new JProperty("applicationToken", "xapp-1"),
                        new JProperty("botToken", "xoxb-1"), new JProperty("botUid", "UHAL")))).ToString() });
            ConflictsBotRepository = "conflicts" + Guid.NewGuid().ToString("N").Substring(0, 8);
            mConflictsBot = "conflictsbot" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The ready file's path includes the bot's name, so the test can poll for it and
            // Dispose can delete it.
            ConflictsBotReadyFile = Path.Combine(DevopsStoragePath.Get(), "builtin", "mergebots",
                "conflictsbot", "config", "ready_to_merge." + mConflictsBot + ".txt");
            // This bot has no CI or notifier group; its status group has no merged value.
            MergebotConfigStorage.SaveMergebot(DevopsStoragePath.Get(), new MergebotConfig {
                Name = mConflictsBot, Type = "conflictsbot", ApiKey = "", Start = true,
                Configuration = new JObject(
                    new JProperty("repository", ConflictsBotRepository), new JProperty("trunk_branch", "/main"),
                    new JProperty("branch_prefix", "task"), new JProperty("bot_user", mBotKey),
                    new JProperty("status_attribute_group", new JObject(new JProperty("name", "status"),
                        new JProperty("resolved_value", "resolved"), new JProperty("failed_value", "failed")))).ToString() });

            // The server deletes the empty comm file once it has started, which is what the loop
            // below waits for; writing the stop file in Dispose tells the server to stop.
            string commFile = Path.Combine(dir, "comm");
            mStopFile = Path.Combine(dir, "stop");
            File.WriteAllText(commFile, string.Empty);
            // Only the web admin port is kept, for the API and admin pages; every other port is a
            // new free port passed only to the server.
            WebAdminPort = StartedServer.FreePort();

            mServer = new Thread(() => LoaderApp.Main(new[] {
                "--testmode", "--configfile=" + conf, "--port=" + StartedServer.FreePort(),
                "--sslport=" + StartedServer.FreePort(), "--webadminport=" + WebAdminPort,
                "--webadminsslport=" + StartedServer.FreePort(), "--websocketport=" + StartedServer.FreePort(),
                "--git-tcp-port=" + StartedServer.FreePort(), "--git-http-port=" + StartedServer.FreePort(),
                "--commfile=" + commFile, "--stopfile=" + mStopFile,
                "--dbpath=" + Path.Combine(dir, "jet") }));
            // A background thread does not keep the test process alive if the server fails to stop
            // in Dispose.
            mServer.IsBackground = true;
            mServer.Start();

            // Waits up to 600 × 100 ms, about 60 seconds, and stops early if the thread ends; a
            // comm file that still exists after that means the start failed or timed out.
            for (int i = 0; i < 600 && File.Exists(commFile) && mServer.IsAlive; i++)
                Thread.Sleep(100);

            if (File.Exists(commFile))
                throw new Exception("The server with in-process DevOps did not start");
        }

        public JiraStandIn Jira { get; }
        public TtsStandIn Tts { get; }
        public BambooRestStandIn Bamboo { get; }
        public JenkinsStandIn Jenkins { get; }
        public TeamCityStandIn TeamCity { get; }
        public SlackWebApiStandIn Slack { get; }
        public SmtpStandIn Smtp { get; }
        public Dictionary<string, Action> RunQueuedBuilds { get; }
        /// <summary>
        /// SavePlug fills this in the constructor, mapping short keys such as jira to the stored
        /// names.
        /// </summary>
        public Dictionary<string, string> PlugNames { get; } = new Dictionary<string, string>();
        public int WebAdminPort { get; }
        public string TrunkBotRepository { get; }
        public string ConflictsBotRepository { get; }
        public string HalBotRepository { get; }
        public string HalBot { get; }
        public string ConflictsBotReadyFile { get; }

        /// <summary>
        /// Stored plugs, bots, the halbot queue, the ready file and the bot key are removed before
        /// the stop file is written. The server thread is then given up to 60 seconds to end. The
        /// Slack URIs are restored before the Slack server is disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (string name in PlugNames.Values)
                PlugConfigStorage.DeletePlug(DevopsStoragePath.Get(), name);
            MergebotConfigStorage.DeleteMergebot(DevopsStoragePath.Get(), mTrunkBot);
            MergebotConfigStorage.DeleteMergebot(DevopsStoragePath.Get(), mConflictsBot);
            MergebotConfigStorage.DeleteMergebot(DevopsStoragePath.Get(), HalBot);
            DeleteHalBotQueue();
            File.Delete(ConflictsBotReadyFile);
            File.Delete(UserApiKeyFile(mBotKey));
            File.WriteAllText(mStopFile, string.Empty);
            mServer.Join(TimeSpan.FromSeconds(60));
            Jira.Dispose();
            Tts.Dispose();
            Bamboo.Dispose();
            Jenkins.Dispose();
            TeamCity.Dispose();
            global::SlackPlug.SlackNotification.ApiBaseUri = mSlackApiBaseUri;
            global::HalBot.Slack.SlackApi.ApiUris.Base = mHalBotSlackBaseUri;
            Slack.Dispose();
            Smtp.Dispose();
        }

        // The devops folder is shared by the servers of the machine: each plug gets a name of its own.
        void SavePlug(string plug, PlugType type, string configuration)
        {
            // PlugNames is set before the save, so that TrunkBotConfiguration and halbot's
            // configuration can look the name up later; Start = true has the server build the plug
            // when it starts.
            PlugNames[plug] = plug + Guid.NewGuid().ToString("N").Substring(0, 8);
            PlugConfigStorage.SavePlug(DevopsStoragePath.Get(), new PlugConfig {
                Name = PlugNames[plug], Plug = plug, Type = type, ApiKey = "", Start = true,
                Configuration = configuration });
        }

        // A trunk bot that merges the task branches of the repository whose reviews are reviewed,
        // once the bamboo plug's plan has built the merge.
        internal string TrunkBotConfiguration(string repository, string botKey)
        {
            // Needs PlugNames["bamboo"], so it works only after SavePlug("bamboo", ...).
            // plastic_group turns on the approved-review filter and names the status values the
            // bot writes, merged among them.
            return new JObject(
                new JProperty("repository", repository), new JProperty("trunk_branch", "/main"),
                new JProperty("branch_prefix", "task"), new JProperty("bot_user", botKey),
                new JProperty("ci_group", new JObject(
                    new JProperty("plug", PlugNames["bamboo"]), new JProperty("plan", "PRJ-MERGE"))),
                new JProperty("plastic_group", JObject.Parse(
                    "{\"is_approved_code_review_filter_enabled\":true,\"is_branch_attr_filter_enabled\":false," +
                    "\"status_attribute_group\":{\"name\":\"status\",\"resolved_value\":\"resolved\"," +
                    "\"testing_value\":\"testing\",\"failed_value\":\"failed\",\"merged_value\":\"merged\"}}"))).ToString();
        }

        /// <summary>
        /// Deletes the whole halbot folder under custom/mergebots, queue included, both before the
        /// bot is stored and in Dispose; if the folder is missing, nothing is deleted.
        /// </summary>
        static void DeleteHalBotQueue()
        {
            string queue = Path.Combine(DevopsStoragePath.Get(), "custom", "mergebots", "halbot");
            if (Directory.Exists(queue))
                Directory.Delete(queue, true);
        }

        // A user API key of the user the tests run as, as the web admin's API keys page stores it.
        internal static string SaveUserApiKey()
        {
            // The key is a GUID in N format, 32 hex digits, and also serves as the file name; the
            // file pairs it with the current OS user name as seid.
            string key = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(UserApiKeyFile(key)));
            File.WriteAllText(UserApiKeyFile(key), new JObject(
                new JProperty("key", key), new JProperty("seid", Environment.UserName)).ToString());
            return key;
        }

        internal static string UserApiKeyFile(string key)
        {
            return Path.Combine(DevopsStoragePath.Get(), "config", "apikeys", "user", key + ".key");
        }

        // The stand-ins' folder of the source tree the tests were built from.
        static string StubsFolder()
        {
            // Walks up from the test binaries' folder until a parent holds a stubs folder; if none
            // does, GetDirectoryName reaches null and Path.Combine throws.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }

        /// <summary>
        /// Builds the url/user/password JSON that the tracker and CI plugs read, with the URL
        /// inserted as it is.
        /// </summary>
        static string Server(string url)
        {
            return "{\"url\":\"" + url + "\",\"user\":\"ann\",\"password\":\"secret\"}";
        }

        readonly string mStopFile;
        readonly string mBotKey;
        readonly string mTrunkBot;
        readonly string mConflictsBot;
        /// <summary>
        /// The thread that runs LoaderApp.Main; Dispose joins it after writing the stop file.
        /// </summary>
        readonly Thread mServer;
        /// <summary>
        /// The static Slack base URIs as they were before the constructor replaced them; Dispose
        /// restores them.
        /// </summary>
        readonly Uri mSlackApiBaseUri;
        readonly Uri mHalBotSlackBaseUri;
    }

    /// <summary>
    /// Ties the CloudDevOpsServer fixture to the collection name that CloudDevOpsServerLast looks
    /// for.
    /// </summary>
    [CollectionDefinition("CloudDevOpsServer")]
    public class CloudDevOpsServerCollection : ICollectionFixture<CloudDevOpsServer>
    {
    }

    // A server's stop shuts the process's client connection pool for good, so this second
    // server runs after all the other tests; the rest keep xunit's default order.
    public class CloudDevOpsServerLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            // OrderBy is stable, so the default order stays within each group and only the
            // CloudDevOpsServer collection moves to the end.
            return mDefault.OrderTestCollections(collections)
                .OrderBy(c => c.DisplayName == "CloudDevOpsServer" ? 1 : 0);
        }

        readonly DefaultTestCollectionOrderer mDefault = new DefaultTestCollectionOrderer();
    }
}
