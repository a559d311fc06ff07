using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

using Server.Tests.Start;

namespace Server.Tests.WebAdmin
{
    // A second server of the Cloud2 type (server.conf ServerType), the one that maps the cloud and
    // GalviLio APIs, with the storage API, workspaces and workbenches switched on by their settings.
    // Cloud2 needs a token key and the key that the cloud's calls carry (SecurityConfig; its
    // sign-in address points at a closed port here); its organizations are listed in a file of
    // its own. The calls authenticate the user the tests run as by impersonation. Its storage
    // keeps the blobs in a cloud provider (Azure, on the azurite emulator): the jet.conf that
    // --fsconffile names, as only cloud organizations can be erased.
    public sealed class CloudServer : IDisposable
    {
        public CloudServer()
        {
            Server = new SecondServer(
                serverConf: "<ServerType>Cloud2</ServerType>" +
                    "<TokenPrivateKey>cloud-server-tests-token-private-key</TokenPrivateKey>" +
                    "<SecurityConfig>" + KEY + " http://127.0.0.1:" + StartedServer.FreePort() + "/</SecurityConfig>" +
                    "<WebApiImpersonationSecretKey>" + SECRET + "</WebApiImpersonationSecretKey>" +
                    "<StorageApiEnabled>true</StorageApiEnabled>" +
                    "<WorkspacesEnabled>true</WorkspacesEnabled>" +
                    "<WorkbenchesEnabled>true</WorkbenchesEnabled>",
                prepare: dir =>
                {
                    string organizations = Path.Combine(dir, "organizations.conf");
                    File.WriteAllText(organizations, string.Empty);
                    string conf = Path.Combine(dir, "server.conf");
                    File.WriteAllText(conf, File.ReadAllText(conf).Replace("</ServerConfigData>",
                        "<OrganizationsConfigFilePath>" + organizations + "</OrganizationsConfigFilePath>" +
                        "<CloudConfigPath>" + Path.Combine(dir, "cloud") + "</CloudConfigPath>\n</ServerConfigData>"));
                },
                "--fsconffile=" + WriteJetConf());

            CreateOrganization(ORG_ID, ORG);
        }

        public SecondServer Server { get; }
        public string LastText { get; private set; }

        public void CreateOrganization(uint id, string unityOrgId)
        {
            (HttpStatusCode status, JsonElement _) = Call(HttpMethod.Post, "/unity/api/v1/organizations",
                "{\"id\":" + id + ",\"owner\":\"" + Environment.UserName + "\",\"unityOrgId\":\"" + unityOrgId + "\"}");
            if (status != HttpStatusCode.OK)
                throw new Exception("The organization was not created: " + LastText);
        }

        public string NewRepository()
        {
            string name = "cloud" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Expect(HttpStatusCode.OK, HttpMethod.Post, Org("/repos"), "{\"name\":\"" + name + "\"}");
            return name;
        }

        public static string Org(string path)
        {
            return "/api/v1/organizations/" + ORG + path;
        }

        public JsonElement Expect(HttpStatusCode expected, HttpMethod method, string path, string json)
        {
            (HttpStatusCode status, JsonElement body) = Call(method, path, json);
            if (status != expected)
                throw new Exception(method + " " + path + " answered " + status + ": " + LastText);
            return body;
        }

        // A queued job is read back from its status address until it ends.
        public JsonElement WaitForJob(JsonElement job)
        {
            string statusPath = new Uri(job.GetProperty("statusUrl").GetString()).PathAndQuery;
            for (int i = 0; i < 300; i++)
            {
                JsonElement read = Expect(HttpStatusCode.OK, HttpMethod.Get, statusPath, null);
                string status = read.GetProperty("status").GetString();
                if (status != "queued" && status != "running")
                    return read;
                System.Threading.Thread.Sleep(100);
            }
            throw new Exception("The job did not end: " + LastText);
        }

        public (HttpStatusCode, JsonElement) Call(
            HttpMethod method, string path, string json, string cloudKey = KEY, string auth = null)
        {
            using HttpClient client = new HttpClient();
            HttpRequestMessage request = new HttpRequestMessage(
                method, "http://127.0.0.1:" + Server.WebAdminPort + path);
            if (cloudKey != null)
                request.Headers.TryAddWithoutValidation("PlasticSCM-Cloud-Key", cloudKey);
            request.Headers.TryAddWithoutValidation("Authorization", auth ?? "Basic " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.UserName + ":" + SECRET)));
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            HttpResponseMessage response = client.Send(request);
            string text = LastText = response.Content.ReadAsStringAsync().Result;
            JsonElement body = default;
            if (response.Content.Headers.ContentType?.MediaType?.Contains("json") == true && text.Length > 0)
                body = JsonDocument.Parse(text).RootElement;
            return (response.StatusCode, body);
        }

        public void Dispose()
        {
            Server.Dispose();
        }

        // Without --fsconffile the server reads the jet.conf of its own folder, the first server's
        // too; --dbpath names only the storage folder. This one's folder is under the first
        // server's, which goes with it.
        static string WriteJetConf()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cloudjet-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string conf = Path.Combine(dir, "jet.conf");
            File.WriteAllText(conf,
                "enablecaches=true\nserverid=cloud" + Guid.NewGuid().ToString("N").Substring(0, 8) + "\n" +
                "cloudconnectionstringazure=" + Storage.Emulators.AzuriteConnectionString() + "\n" +
                "cloudblobwritecache=" + Path.Combine(dir, "writecache") + "\n" +
                "cloudblobreadcache=" + Path.Combine(dir, "readcache") + "\n" +
                "cloudblobdeleterequestsstoragepath=" + Path.Combine(dir, "deletes") + "\n");
            return conf;
        }

        public const string ORG = "4242";
        const uint ORG_ID = 100004242;
        const string KEY = "cloud-server-tests-key";
        const string SECRET = "cloud-server-tests";
    }
}
