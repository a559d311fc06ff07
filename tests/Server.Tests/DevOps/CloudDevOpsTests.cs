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
using IssueTrackerServers;
using Newtonsoft.Json.Linq;
using Server.Tests.Start;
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
        public CloudDevOpsTests(CloudDevOpsServer server)
        {
            mServer = server;
        }

        [Fact]
        public async Task TheWebApiReadsAndChangesAnIssueThroughAJiraPlugBuiltAtTheStart()
        {
            string key = Guid.NewGuid().ToString("N");
            string keyFile = Path.Combine(DevopsStoragePath.Get(), "config", "apikeys", "user", key + ".key");
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
            File.WriteAllText(keyFile, new JObject(
                new JProperty("key", key), new JProperty("seid", Environment.UserName)).ToString());
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Add("Authorization", "ApiKey " + key);
                    string status = "http://localhost:" + mServer.WebAdminPort + "/api/v1/issues/" +
                        mServer.JiraPlugName + "/PRJ/7/status";

                    Assert.Contains("\"Open\"", await http.GetStringAsync(status));

                    HttpResponseMessage set = await http.PutAsync(status, new StringContent(
                        "{\"newValue\":\"Done\"}", Encoding.UTF8, "application/json"));
                    Assert.True(set.IsSuccessStatusCode, await set.Content.ReadAsStringAsync());
                    Assert.Equal("Done", mServer.Jira.GetIssue("PRJ-7").Status);
                }
            }
            finally
            {
                File.Delete(keyFile);
            }
        }

        readonly CloudDevOpsServer mServer;
    }

    public sealed class CloudDevOpsServer : IDisposable
    {
        public CloudDevOpsServer()
        {
            Jira = new JiraStandIn("ann", "secret");
            Jira.AddIssue("PRJ-7", new TrackerTask { Title = "Fix it", Status = "Open" });
            Jira.AddTransition("Resolve", "Done");

            ServerConf.UnitTesting = true;
            string dir = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            string conf = Path.Combine(dir, "server.conf");
            File.WriteAllText(conf, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server.conf"))
                .Replace("</ServerConfigData>",
                    "  <EnableCloudDevOps>true</EnableCloudDevOps>\n" +
                    "  <CloudDevOpsAllowedInternalNetworks>127.0.0.1</CloudDevOpsAllowedInternalNetworks>\n" +
                    "</ServerConfigData>"));

            JiraPlugName = "jira" + Guid.NewGuid().ToString("N").Substring(0, 8);
            PlugConfigStorage.SavePlug(DevopsStoragePath.Get(), new PlugConfig {
                Name = JiraPlugName, Plug = "jira", Type = PlugType.IssueTracker, ApiKey = "", Start = true,
                Configuration = "{\"url\":\"" + Jira.BaseUrl + "\",\"user\":\"ann\",\"password\":\"secret\"}" });

            string commFile = Path.Combine(dir, "comm");
            mStopFile = Path.Combine(dir, "stop");
            File.WriteAllText(commFile, string.Empty);
            WebAdminPort = StartedServer.FreePort();

            mServer = new Thread(() => LoaderApp.Main(new[] {
                "--testmode", "--configfile=" + conf, "--port=" + StartedServer.FreePort(),
                "--sslport=" + StartedServer.FreePort(), "--webadminport=" + WebAdminPort,
                "--websocketport=" + StartedServer.FreePort(),
                "--git-tcp-port=" + StartedServer.FreePort(), "--git-http-port=" + StartedServer.FreePort(),
                "--commfile=" + commFile, "--stopfile=" + mStopFile,
                "--dbpath=" + Path.Combine(dir, "jet") }));
            mServer.IsBackground = true;
            mServer.Start();

            for (int i = 0; i < 600 && File.Exists(commFile) && mServer.IsAlive; i++)
                Thread.Sleep(100);

            if (File.Exists(commFile))
                throw new Exception("The server with in-process DevOps did not start");
        }

        public JiraStandIn Jira { get; }
        public string JiraPlugName { get; }
        public int WebAdminPort { get; }

        public void Dispose()
        {
            PlugConfigStorage.DeletePlug(DevopsStoragePath.Get(), JiraPlugName);
            File.WriteAllText(mStopFile, string.Empty);
            mServer.Join(TimeSpan.FromSeconds(60));
            Jira.Dispose();
        }

        readonly string mStopFile;
        readonly Thread mServer;
    }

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
            return mDefault.OrderTestCollections(collections)
                .OrderBy(c => c.DisplayName == "CloudDevOpsServer" ? 1 : 0);
        }

        readonly DefaultTestCollectionOrderer mDefault = new DefaultTestCollectionOrderer();
    }
}
