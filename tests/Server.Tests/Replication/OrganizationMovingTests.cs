/*
 * Drives two cloud server processes end to end through their web admin ports. The first test
 * builds an organization, a repository and a checked-in file on the source, asks for a sync, and
 * polls until the move request is accepted and the destination serves the data. The second test
 * checks the error codes each queue answers with. Every request goes through Send, which adds the
 * cloud key and Basic credentials; Call adds a status check and JSON parsing on top. NewNode gives
 * each process its own temporary folders and config.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using CloudRegionService;
using Server.Tests.Start;
using Server.Tests.Storage;
using Xunit;

namespace Server.Tests.Replication
{
    // Organization moving between two cloud servers (Cloud2, multi-organization, moving switched
    // on), each with its blobs in a container of azurite: the source bundles the organization's
    // metadata into its container and asks the destination to take it in; the destination reports
    // each step back to the source's web port, as its public address names it.
    [Collection("Server")]
    public class OrganizationMovingTests
    {
        [Fact]
        public void AnOrganizationMovedToAnotherServerIsServedThere()
        {
            // Disposal runs in reverse order: destination, source, forwarder, then cloud. The
            // source is started with the forwarder's port as its public web port because its real
            // web port is known only after it starts.
            using (CloudRegionStandIn cloud = new CloudRegionStandIn(KEY))
            using (Forwarder sourceAddress = new Forwarder())
            using (SecondServer source = NewNode("nodeA", sourceAddress.Port, cloud.BaseUrl, out string sourceConfig))
            using (SecondServer destination = NewNode("nodeB", StartedServer.FreePort(), cloud.BaseUrl, out string _))
            {
                // A connection accepted before this line would be carried to port 0.
                sourceAddress.To = source.WebAdminPort;
                // The owner is the current user, the same name Send puts in its Basic credentials.
                Call(source, HttpMethod.Post, "/unity/api/v1/organizations", HttpStatusCode.OK,
                    "{\"id\":" + ORG_ID + ",\"owner\":\"" + Environment.UserName + "\",\"unityOrgId\":\"" + ORG + "\"}");
                // The random 8-hex suffix keeps the repository name unique on each run.
                string repo = "/api/v1/organizations/" + ORG + "/repos/moved" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The name is the last path segment, for example "moved1a2b3c4d".
                Call(source, HttpMethod.Post, "/api/v1/organizations/" + ORG + "/repos", HttpStatusCode.OK,
                    "{\"name\":\"" + repo.Substring(repo.LastIndexOf('/') + 1) + "\"}");
                byte[] content = Encoding.UTF8.GetBytes("moved content\n");
                // The hex MD5 of the bytes is sent both as the upload segment's checksum and as
                // the change's hash.
                string md5 = Convert.ToHexString(MD5.HashData(content));
                string upload = Call(source, HttpMethod.Post, repo + "/fileUpload", HttpStatusCode.OK, "{}")
                    .GetProperty("fileUploadId").GetString();
                ByteArrayContent chunk = new ByteArrayContent(content);
                chunk.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The whole content fits in one chunk, so it goes as segment 0.
                Assert.Equal(HttpStatusCode.NoContent, Send(source, HttpMethod.Post,
                    repo + "/fileUpload/" + upload + "?segment=0&md5=" + md5, chunk).Item1);
                // The change's content is the upload id, which ties a.txt to the uploaded bytes.
                // The changeset guid returned here is compared later with the destination's
                // changeset 1.
                string changeset = Call(source, HttpMethod.Post, repo + "/branch/main/checkin", HttpStatusCode.OK,
                    "{\"comment\":\"add a\",\"changesetId\":0,\"fileUploadId\":\"" + upload + "\",\"changes\":[{" +
                    "\"changeType\":\"added\",\"itemType\":\"text\",\"path\":\"/a.txt\",\"content\":\"" + upload +
                    "\",\"hash\":{\"algorithm\":\"md5\",\"value\":\"" + md5 + "\"}}]}").GetProperty("guid").GetString();
                // The destination is later asked for this same revision number, so the move must
                // keep revision ids.
                long revision = Call(source, HttpMethod.Get, repo + "/branch/main/items/a.txt", HttpStatusCode.OK, null)
                    .GetProperty("revision").GetInt64();

                // The organization's config folder is made as its usage is first counted.
                for (int i = 0; i < 100 && !Directory.Exists(Path.Combine(sourceConfig, DatalayerFs.Cloud.OrganizationFolder.Get(ORG_ID))); i++)
                    Thread.Sleep(100);

                // A move is asked for once the organization has been synced to the destination.
                string move = "{\"organizationId\":" + ORG_ID + ",\"destinationNodeName\":\"nodeB\"," +
                    "\"destinationNodeUri\":\"http://127.0.0.1:" + destination.WebAdminPort + "/\",\"goal\":\"";
                // The first Sync request must be accepted straight away with 201.
                Call(source, HttpMethod.Post, MOVE_OUT, HttpStatusCode.Created, move + "Sync\"}");
                (HttpStatusCode, string) moved = default;
                // The loop allows up to 600 tries at 100 ms, about a minute. A Move request is
                // answered with another status until it can be taken.
                for (int i = 0; i < 600 && moved.Item1 != HttpStatusCode.Created; i++)
                {
                    Thread.Sleep(100);
                    moved = Send(source, HttpMethod.Post, MOVE_OUT,
                        new StringContent(move + "Move\"}", Encoding.UTF8, "application/json"));
                }
                // On failure the message shows the last response body.
                Assert.True(moved.Item1 == HttpStatusCode.Created, moved.Item2);

                // The destination serves the file's data, moved into its own container, and the
                // changeset.
                (HttpStatusCode, string) data = default;
                // This is the same one-minute poll. Until the moved data is readable, the GET
                // answers with a status other than 200.
                for (int i = 0; i < 600 && data.Item1 != HttpStatusCode.OK; i++)
                {
                    Thread.Sleep(100);
                    data = Send(destination, HttpMethod.Get, repo + "/revisions/" + revision + "/data", null);
                }
                Assert.Equal("moved content\n", data.Item2);
                // Changeset 1 on the destination carries the same guid as the one checked in on
                // the source.
                Assert.Equal(changeset, Call(destination, HttpMethod.Get, repo + "/changesets/1", HttpStatusCode.OK, null)
                    .GetProperty("guid").GetString());
                // The source told the cloud where the organization went.
                Assert.Equal("nodeB", cloud.RegionOf(ORG));
            }
        }

        // The source's queue takes a first sync only, of an organization it holds, once; the
        // cloud key is checked first. A destination refuses an organization it already holds, and
        // a request without the storage to read the bundle from.
        [Fact]
        public void AMoveThatTheQueuesCannotTakeIsRefused()
        {
            // Only a source server runs here. Its cloud URL names a free port with no listener, so
            // the refusals below are expected from the source alone.
            using (SecondServer source = NewNode("nodeA", StartedServer.FreePort(),
                "http://127.0.0.1:" + StartedServer.FreePort(), out string _))
            {
                Call(source, HttpMethod.Post, "/unity/api/v1/organizations", HttpStatusCode.OK,
                    "{\"id\":" + ORG_ID + ",\"owner\":\"" + Environment.UserName + "\",\"unityOrgId\":\"" + ORG + "\"}");
                // The fragment lacks the organizationId, which each request puts in front. The
                // destination URI also names a free port with no listener.
                string move = ",\"destinationNodeName\":\"nodeB\",\"destinationNodeUri\":\"http://127.0.0.1:" +
                    StartedServer.FreePort() + "/\",\"goal\":\"";

                // Organization 7 was never created on this server.
                Assert.Equal("OrganizationNotFound", Refusal(source, MOVE_OUT, "{\"organizationId\":7" + move + "Sync\"}"));
                // A Move request needs a Sync already queued for the organization.
                Assert.Equal("OrganizationNotInProgress", Refusal(source, MOVE_OUT, "{\"organizationId\":" + ORG_ID + move + "Move\"}"));
                Call(source, HttpMethod.Post, MOVE_OUT, HttpStatusCode.Created, "{\"organizationId\":" + ORG_ID + move + "Sync\"}");
                // The same Sync sent a second time is refused.
                Assert.Equal("OrganizationAlreadyInQueue", Refusal(source, MOVE_OUT, "{\"organizationId\":" + ORG_ID + move + "Sync\"}"));

                // This request is built by hand rather than through Send, so it carries only the
                // wrong key header and no Basic credentials. Its body is the Sync just refused as
                // already queued, yet the expected answer is 401.
                HttpRequestMessage wrongKey = new HttpRequestMessage(HttpMethod.Post,
                    "http://127.0.0.1:" + source.WebAdminPort + MOVE_OUT);
                wrongKey.Headers.TryAddWithoutValidation("PlasticSCM-Cloud-Key", "wrong");
                wrongKey.Content = new StringContent("{\"organizationId\":" + ORG_ID + move + "Sync\"}", Encoding.UTF8, "application/json");
                using (HttpClient client = new HttpClient())
                    Assert.Equal(HttpStatusCode.Unauthorized, client.Send(wrongKey).StatusCode);

                // This fragment describes an incoming move of ORG from a node named nodeC at port
                // 1.
                string moveIn = ",\"organizationName\":\"" + ORG + "\",\"sourceNodeName\":\"nodeC\"," +
                    "\"sourceNodeUri\":\"http://127.0.0.1:1/\",\"metadataBundleBlobKey\":\"bundle\",\"goal\":\"Sync\"";
                // The storage fragment closes the JSON object.
                string storage = ",\"storage\":{\"provider\":\"Azure\",\"credentials\":\"eA==\"}}";
                // The source already holds ORG_ID, so as a destination it refuses to take that
                // organization in.
                Assert.Equal("OrganizationAlreadyExists", Refusal(source, MOVE_IN, "{\"organizationId\":" + ORG_ID + moveIn + storage));
                // This request has no storage block and closes with a bare "}". Organization 7 is
                // not held, so the refusal here is InvalidInput.
                Assert.Equal("InvalidInput", Refusal(source, MOVE_IN, "{\"organizationId\":7" + moveIn + "}"));
            }
        }

        /// <summary>
        /// POSTs the JSON, requires a 400 answer, and returns error.errorCode from the body.
        /// </summary>
        static string Refusal(SecondServer server, string path, string json)
        {
            return Call(server, HttpMethod.Post, path, HttpStatusCode.BadRequest, json)
                .GetProperty("error").GetProperty("errorCode").GetString();
        }

        // A Cloud2 server named `name` whose public web address is 127.0.0.1:publicPort, with its
        // own jet.conf (blobs in azurite, in a container named after it) and organizations.
        static SecondServer NewNode(string name, int publicPort, string cloudUrl, out string cloudConfig)
        {
            string dir = Path.Combine(Path.GetTempPath(), "move-" + Guid.NewGuid().ToString("N"));
            // The cache and delete-request folders are created up front because jet.conf points at
            // them.
            foreach (string folder in new[] { "writecache", "readcache", "deletes" })
                Directory.CreateDirectory(Path.Combine(dir, folder));
            // This path is handed back to the caller but not created here; the first test waits
            // for the server to make the organization's folder inside it.
            cloudConfig = Path.Combine(dir, "cloud");
            // The server starts with an empty organizations file.
            File.WriteAllText(Path.Combine(dir, "organizations.conf"), string.Empty);
            // serverid is the lowercased name plus 8 random hex characters, for example "nodea"
            // followed by "1a2b3c4d".
            File.WriteAllText(Path.Combine(dir, "jet.conf"),
                "serverid=" + name.ToLowerInvariant() + Guid.NewGuid().ToString("N").Substring(0, 8) + "\n" +
                "cloudconnectionstringazure=" + Emulators.AzuriteConnectionString() + "\n" +
                "cloudblobwritecache=" + Path.Combine(dir, "writecache") + "\n" +
                "cloudblobreadcache=" + Path.Combine(dir, "readcache") + "\n" +
                "cloudblobdeleterequestsstoragepath=" + Path.Combine(dir, "deletes") + "\n" +
                "orgmovingminwritecachefreepercentagebeforepausing=0\n");
            // A one-second usage frequency makes the organization's config folder appear soon,
            // within the first test's 10-second wait. The public WebAdminPort is publicPort, which
            // for the source is the forwarder's port.
            return new SecondServer(
                "<ServerType>Cloud2</ServerType>" +
                    "<TokenPrivateKey>organization-moving-tests-token-private-key</TokenPrivateKey>" +
                    "<SecurityConfig>" + KEY + " " + cloudUrl + "/</SecurityConfig>" +
                    "<WebApiImpersonationSecretKey>" + SECRET + "</WebApiImpersonationSecretKey>" +
                    "<OrganizationsConfigFilePath>" + Path.Combine(dir, "organizations.conf") + "</OrganizationsConfigFilePath>" +
                    "<CloudConfigPath>" + cloudConfig + "</CloudConfigPath>" +
                    "<CloudUsageUpdateFrequencyTimeSpan>00:00:01</CloudUsageUpdateFrequencyTimeSpan>" +
                    "<MoveOrganizationsSettings><Enabled>true</Enabled>" +
                    "<MoveInMetadataDegreeOfParallelism>1</MoveInMetadataDegreeOfParallelism>" +
                    "<MoveInDataDegreeOfParallelism>1</MoveInDataDegreeOfParallelism>" +
                    "<MoveOutMetadataDegreeOfParalellism>1</MoveOutMetadataDegreeOfParalellism>" +
                    "</MoveOrganizationsSettings>" +
                    "<ServerPublicAccessInfo><ServerName>" + name + "</ServerName><DomainName>127.0.0.1</DomainName>" +
                    "<WebAdminPort>" + publicPort + "</WebAdminPort></ServerPublicAccessInfo>",
                null, "--fsconffile=" + Path.Combine(dir, "jet.conf"));
        }

        /// <summary>
        /// Sends the request, fails with method, path, status and body when the status differs from
        /// expected, and parses a non-empty body. An empty body gives a default JsonElement.
        /// </summary>
        static JsonElement Call(SecondServer server, HttpMethod method, string path, HttpStatusCode expected, string json)
        {
            (HttpStatusCode status, string text) = Send(server, method, path,
                json == null ? null : new StringContent(json, Encoding.UTF8, "application/json"));
            Assert.True(status == expected, method + " " + path + " answered " + status + ": " + text);
            return text.Length > 0 ? JsonDocument.Parse(text).RootElement : default;
        }

        /// <summary>
        /// Opens a new HttpClient for each call and waits synchronously for the status and the body
        /// text.
        /// </summary>
        static (HttpStatusCode, string) Send(SecondServer server, HttpMethod method, string path, HttpContent content)
        {
            using HttpClient client = new HttpClient();
            HttpRequestMessage request = new HttpRequestMessage(
                method, "http://127.0.0.1:" + server.WebAdminPort + path);
            // KEY is the same key each node has in its SecurityConfig.
            request.Headers.TryAddWithoutValidation("PlasticSCM-Cloud-Key", KEY);
            // The user name is paired with SECRET, each node's WebApiImpersonationSecretKey. For
            // user u, the header carries the Base64 of "u:organization-moving-tests".
            request.Headers.TryAddWithoutValidation("Authorization", "Basic " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.UserName + ":" + SECRET)));
            request.Content = content;

            HttpResponseMessage response = client.Send(request);
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        // The public address of a server whose web port is only known once it has started: each
        // connection is carried to the port set in To.
        sealed class Forwarder : IDisposable
        {
            internal Forwarder()
            {
                // Port 0 lets the operating system pick a free port, which is then read back from
                // LocalEndpoint.
                mListener = new TcpListener(IPAddress.Loopback, 0);
                mListener.Start();
                Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
                // The accept loop runs in the background until Stop makes the pending accept
                // throw, which ends the task.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient inbound = await mListener.AcceptTcpClientAsync();
                        // To is read at each accept, so a value set after construction applies to
                        // later connections.
                        TcpClient outbound = new TcpClient("127.0.0.1", To);
                        // The two copies, one per direction, are not awaited, so the loop goes
                        // straight back to accepting the next connection.
                        _ = inbound.GetStream().CopyToAsync(outbound.GetStream());
                        _ = outbound.GetStream().CopyToAsync(inbound.GetStream());
                    }
                });
            }

            internal int Port { get; }
            internal int To { get; set; }

            public void Dispose()
            {
                // Only the listener is stopped; connections already forwarded are not closed here.
                mListener.Stop();
            }

            readonly TcpListener mListener;
        }

        const string MOVE_OUT = "/cloudapi/v1/organization-moving/outgoing";
        const string MOVE_IN = "/cloudapi/v1/organization-moving/incoming";
        /// <summary>
        /// ORG is the organization's unity id string; ORG_ID is its numeric id.
        /// </summary>
        const string ORG = "4747";
        const uint ORG_ID = 100004747;
        /// <summary>
        /// The same key goes into each node's config and into each request header.
        /// </summary>
        const string KEY = "organization-moving-tests-key";
        const string SECRET = "organization-moving-tests";
    }
}
