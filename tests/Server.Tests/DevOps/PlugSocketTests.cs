/*
 * Runs against the shared StartedServer and talks to its /plug web socket the way a plug or
 * mergebot program would. A client logs in with a connection key stored as a file under the devops
 * folder, then registers either as a trigger listener for named events or as an issue tracker. The
 * mergebot tests create a fresh repository and repeat a change until the socket hears the event.
 * The web API tests send an issue request over HTTP, authorized by a user key file, and either
 * answer it on the socket or let a Polarion plug program started by the server answer it. Keys and
 * plug configs are files, so each test deletes the ones it wrote in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server.Devops;
using Codice.CM.Server;
using Newtonsoft.Json.Linq;
using PolarionWebServices;
using Server.Tests.Start;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using Xunit;

namespace Server.Tests.DevOps
{
    // The started server runs DevOps in process mode (EnableDevOps, not EnableCloudDevOps): plug and
    // mergebot programs connect back to ws://localhost:<web admin port>/plug with a connection key
    // stored under the server's devops folder.
    [Collection("Server")]
    public class PlugSocketTests
    {
        /// <summary>
        /// The server comes from the Server collection fixture and is shared by every test in the
        /// collection, which is why the tests use random names.
        /// </summary>
        public PlugSocketTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public async Task AMergebotOnThePlugSocketIsToldOfARepositoryRename()
        {
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            // A random 8-character suffix keeps this repository apart from ones created by other
            // tests on the shared server.
            string name = "bot" + Guid.NewGuid().ToString("N").Substring(0, 8);
            RepositoryInfo repository = repositories.CreateRepository(name, RepositoryType.VCS);
            // The counter gives each repeated rename a new name: name-0, then name-1, and so on.
            int i = 0;

            JObject trigger = await HearMergebotEvent("repositoryRenamed",
                () => repositories.RenameRepository(repository.Id, name + "-" + i++));

            Assert.Equal("repositoryRenamed", (string)trigger["event"]);
            // StartsWith is used because the number of renames made before the event arrived
            // varies from run to run.
            Assert.StartsWith(name + "-", (string)trigger["properties"]["newName"]);
        }

        [Fact]
        public async Task AMergebotOnThePlugSocketIsToldOfABranchAttributeChange()
        {
            string name = "bot" + Guid.NewGuid().ToString("N").Substring(0, 8);
            RepositoryInfo repository = mServer.Remote<IRepositoryHandler>().CreateRepository(
                name, RepositoryType.VCS);
            // The attribute is set on the main branch, which the event then reports by its full
            // name '/main'.
            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(repository.Id);
            IAttributeHandler attributes = mServer.Remote<IAttributeHandler>();
            AttributeInfo status = attributes.CreateAttribute(
                repository.Id, new AttributeInfo { Name = "status" });

            JObject trigger = await HearMergebotEvent("branchAttributeChanged",
                () => attributes.AddAttributesToObjects(
                    repository.Id, status.Id, new[] { main.Id }, new[] { "resolved" }));

            Assert.Equal("branchAttributeChanged", (string)trigger["event"]);
            Assert.Equal(name, (string)trigger["properties"]["repository"]);
            Assert.Equal("/main", (string)trigger["properties"]["branchFullName"]);
            Assert.Equal("status", (string)trigger["properties"]["attributeName"]);
            Assert.Equal("resolved", (string)trigger["properties"]["attributeValue"]);
        }

        [Fact]
        public async Task AMergebotOnThePlugSocketIsToldOfABranchReviewStatus()
        {
            string name = "bot" + Guid.NewGuid().ToString("N").Substring(0, 8);
            RepositoryInfo repository = mServer.Remote<IRepositoryHandler>().CreateRepository(
                name, RepositoryType.VCS);
            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(repository.Id);
            IReviewHandler reviews = mServer.Remote<IReviewHandler>();

            // Each retry creates another review on the main branch. The assertions read whichever
            // event reached the socket first.
            JObject trigger = await HearMergebotEvent("codeReviewChanged",
                () => reviews.CreateReview(repository.Id, new ReviewInfo {
                    Title = "Check it", StatusId = 1, TargetId = main.Id, TargetType = ObjectType.Branch }));

            Assert.Equal("codeReviewChanged", (string)trigger["event"]);
            Assert.Equal("/main", (string)trigger["properties"]["branchFullName"]);
            Assert.Equal("Check it", (string)trigger["properties"]["codeReviewTitle"]);
            Assert.Equal("Reviewed", (string)trigger["properties"]["codeReviewStatus"]);
        }

        [Fact]
        public async Task TheWebApiAsksAnIssueTrackerPlugOnThePlugSocketForAFieldValue()
        {
            // A connection key is needed for the socket login and a user key for the HTTP
            // Authorization header. Both are files, removed in finally.
            string key = NewConnectionKey();
            string userKey = NewUserKey();
            try
            {
                using (ClientWebSocket socket = await Connect())
                using (HttpClient http = new HttpClient())
                {
                    // Login has to be the first message (the last theory shows the refusal
                    // otherwise). The register then exposes this socket as the issue tracker
                    // 'tracker'.
                    await Send(socket, new JObject(
                        new JProperty("action", "login"), new JProperty("key", key)));
                    await Send(socket, new JObject(
                        new JProperty("action", "register"), new JProperty("type", "issuetrackerplug"),
                        new JProperty("name", "tracker")));
                    http.DefaultRequestHeaders.Add("Authorization", "ApiKey " + userKey);
                    // The tracker's registered name is the path segment right after /issues/.
                    string issues = "http://localhost:" + mServer.WebAdminPort + "/api/v1/issues/tracker/";

                    // The register message is handled after the send returns.
                    for (int i = 0; i < 50 && !(await http.GetStringAsync(issues + "checkconnection")).Contains("True"); i++)
                        await Task.Delay(100);

                    // The request is started but not awaited, because the server forwards it over
                    // the socket and only answers the HTTP call once the socket replies.
                    Task<string> answer = http.GetStringAsync(issues + "PRJ/7/status");

                    // The forwarded request carries the action, the task number and a requestId.
                    JObject request = JObject.Parse(await Receive(socket));
                    Assert.Equal("getFieldValue", (string)request["action"]);
                    Assert.Equal("7", (string)request["taskNumber"]);
                    // The reply echoes the requestId, which ties it to the pending HTTP call and
                    // gives 'Open' as the field value.
                    await Send(socket, new JObject(
                        new JProperty("requestId", request["requestId"]), new JProperty("value", "Open")));

                    Assert.Equal("Open", (string)JObject.Parse(await answer)["value"]);
                }
            }
            finally
            {
                File.Delete(KeyFile(key));
                File.Delete(UserKeyFile(userKey));
            }
        }

        // Process mode: the server starts the polarion plug's program, named by the built-in
        // definition that ships in its devops folder, from its folder; the program connects back
        // over /plug with its connection key and answers through Polarion's web services. Started
        // from the dashboard on the running server, or stored to start automatically and started
        // with a second server before its web server listens.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task APolarionPlugProcessStartedByTheServerAnswersAnIssueStatus(bool startAutomatically)
        {
            // This is the devops storage folder that the running server also reads, so the saved
            // plug config and keys are visible to it.
            string devops = DevopsStoragePath.Get();
            string name = "polarion" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string key = NewConnectionKey();
            string userKey = NewUserKey();
            IDevopsPlugService plugs = ServiceGarage.Get().GetDevopsPlugService();

            using (PolarionWebServicesStandIn polarion = new PolarionWebServicesStandIn("ann", "secret"))
            using (HttpClient http = new HttpClient())
            {
                polarion.AddWorkItem("PRJ", "7", "Fix it", "open");
                // The config holds the connection key the plug program will log in with. Start
                // marks the plug to be launched by a server as it starts.
                PlugConfigStorage.SavePlug(devops, new PlugConfig {
                    Name = name, Plug = "polarion", Type = PlugType.IssueTracker, ApiKey = key,
                    Start = startAutomatically,
                    Configuration = "{\"url\":\"" + polarion.BaseUrl + "\",\"user\":\"ann\",\"password\":\"secret\"}" });
                http.DefaultRequestHeaders.Add("Authorization", "ApiKey " + userKey);
                SecondServer server = null;
                try
                {
                    // With startAutomatically, a second server started after the config is saved
                    // launches the plug itself. Otherwise the running server is told to start the
                    // plug by name.
                    if (startAutomatically)
                        server = new SecondServer();
                    else
                        plugs.StartPlug(0, name);
                    // The test asks whichever server started the plug, using the second server's
                    // port when there is one.
                    string issues = "http://localhost:" + (server?.WebAdminPort ?? mServer.WebAdminPort) +
                        "/api/v1/issues/" + name + "/";

                    // The loop makes up to 150 checks 100 ms apart, about 15 seconds, for the
                    // program to start, log in and register.
                    for (int i = 0; i < 150 && !(await http.GetStringAsync(issues + "checkconnection")).Contains("True"); i++)
                        await Task.Delay(100);

                    // 'open' is the status of the work item added to the Polarion server, passed
                    // back through the plug program.
                    Assert.Equal("open", (string)JObject.Parse(
                        await http.GetStringAsync(issues + "PRJ/7/status"))["value"]);
                }
                finally
                {
                    // The plug is stopped the same way it was started: by disposing the second
                    // server, or by stopping it on the first one.
                    if (startAutomatically)
                        server?.Dispose();
                    else
                        plugs.StopPlug(0, name);
                    // The stored config is removed so the shared server does not keep it.
                    PlugConfigStorage.DeletePlug(devops, name);
                    File.Delete(KeyFile(key));
                    File.Delete(UserKeyFile(userKey));
                }
            }
        }

        // A valid key asking for a tracker no plug registered gets 404; an unknown key gets 401.
        [Theory]
        [InlineData(true, HttpStatusCode.NotFound)]
        [InlineData(false, HttpStatusCode.Unauthorized)]
        public async Task TheWebApiRefusesAnUnknownKeyOrAnUnconnectedTracker(bool validKey, HttpStatusCode status)
        {
            // With no key file for the header, the request gets 401. With a valid key, the tracker
            // name that nothing registered gets 404.
            string userKey = validKey ? NewUserKey() : "no-such-key";
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Add("Authorization", "ApiKey " + userKey);
                    HttpResponseMessage response = await http.GetAsync("http://localhost:" +
                        mServer.WebAdminPort + "/api/v1/issues/nosuchtracker/PRJ/7/status");
                    Assert.Equal(status, response.StatusCode);
                }
            }
            finally
            {
                // For 'no-such-key' no file was written, and File.Delete does nothing when the
                // file does not exist.
                File.Delete(UserKeyFile(userKey));
            }
        }

        [Theory]
        [InlineData("{\"action\":\"login\",\"key\":\"no-such-key\"}", "authentication failed.")]
        [InlineData("{\"action\":\"register\",\"type\":\"trigger\"}", "first message must be a login message.")]
        public async Task ThePlugSocketClosesOnAClientThatIsNotLoggedIn(string first, string reason)
        {
            using (ClientWebSocket socket = await Connect())
            {
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(first)),
                    WebSocketMessageType.Text, true, CancellationToken.None);

                // The server closes the socket instead of answering. The 10-second token stops the
                // test from hanging if no close arrives.
                WebSocketReceiveResult result = await socket.ReceiveAsync(
                    new ArraySegment<byte>(new byte[1024]), new CancellationTokenSource(10000).Token);

                // A bad key and a first message that is not a login both close with ProtocolError,
                // each with its own reason text.
                Assert.Equal(WebSocketCloseStatus.ProtocolError, result.CloseStatus);
                Assert.Equal(reason, result.CloseStatusDescription);
            }
        }

        // A mergebot registered for the event; the register message is handled after the send
        // returns, so the change is made again until the mergebot hears of it.
        async Task<JObject> HearMergebotEvent(string eventName, Action change)
        {
            // Each call gets a fresh connection key, so concurrent tests never share a login.
            string key = NewConnectionKey();
            try
            {
                using (ClientWebSocket socket = await Connect())
                {
                    await Send(socket, new JObject(
                        new JProperty("action", "login"), new JProperty("key", key)));
                    await Send(socket, new JObject(
                        new JProperty("action", "register"), new JProperty("type", "trigger"),
                        new JProperty("eventlist", new JArray(eventName))));

                    // A single receive is started and then polled. The loop repeats the change
                    // every 200 ms, up to 50 times (about 10 seconds), until the first message
                    // arrives.
                    Task<string> received = Receive(socket);
                    for (int i = 0; i < 50 && !received.IsCompleted; i++)
                    {
                        change();
                        await Task.WhenAny(received, Task.Delay(200));
                    }

                    // If no event came, this await lasts until Receive's 30-second token cancels
                    // it, and the test fails.
                    return JObject.Parse(await received);
                }
            }
            finally
            {
                File.Delete(KeyFile(key));
            }
        }

        async Task<ClientWebSocket> Connect()
        {
            // The socket is not disposed here; the caller owns it and disposes it through its
            // using block.
            ClientWebSocket socket = new ClientWebSocket();
            await socket.ConnectAsync(
                new Uri("ws://localhost:" + mServer.WebAdminPort + "/plug"), CancellationToken.None);
            return socket;
        }

        static string NewConnectionKey()
        {
            // An empty file is enough for the login to accept the key. The folder is created
            // first, in case no key has been stored yet.
            string key = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile(key)));
            File.WriteAllText(KeyFile(key), string.Empty);
            return key;
        }

        // A user key of the web API, as the web admin's API keys page stores it.
        static string NewUserKey()
        {
            string key = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(UserKeyFile(key)));
            // The file holds the key and its seid, set to the name of the user the tests run as.
            File.WriteAllText(UserKeyFile(key), new JObject(
                new JProperty("key", key), new JProperty("seid", Environment.UserName)).ToString());
            return key;
        }

        static string UserKeyFile(string key)
        {
            // The path goes two folders up from the connection key's folder, into a 'user' folder,
            // as <key>.key.
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(KeyFile(key))),
                "user", key + ".key");
        }

        static string KeyFile(string key)
        {
            // The key is placed by ConnApiKeyFolder under the devops storage path, for id 0.
            return new ConnApiKeyFolder(DevopsStoragePath.Get()).GetFilePath(0, key);
        }

        static Task Send(ClientWebSocket socket, JObject message)
        {
            // Each JSON message is sent as one complete text frame, with endOfMessage set to true.
            return socket.SendAsync(
                new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToString())),
                WebSocketMessageType.Text, true, CancellationToken.None);
        }

        static async Task<string> Receive(ClientWebSocket socket)
        {
            // The method returns the text of one ReceiveAsync call into an 8192-byte buffer, with
            // a 30-second timeout.
            byte[] buffer = new byte[8192];
            WebSocketReceiveResult result = await socket.ReceiveAsync(
                new ArraySegment<byte>(buffer), new CancellationTokenSource(30000).Token);
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }

        /// <summary>
        /// The shared server, used for its remote handlers and its web admin port.
        /// </summary>
        readonly StartedServer mServer;
    }
}
