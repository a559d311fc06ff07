/*
 * Tests the REST API that the started server serves on its web admin port. The private Call sends
 * one request and records the response body in mLastText. Get and Post assert OK, and Text returns
 * the raw body. A few tests set up state through the server's handlers from mServer.Remote or
 * through controller code directly, as with an xlink. Others drive tree operations of the
 * workspace API without HTTP. Repositories get names of "web" plus 8 hex digits, so tests on the
 * shared server stay apart.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.WebAdmin
{
    // The REST API that the started server hosts on its web admin port. The calls authenticate
    // as the user the tests run as by impersonation (Basic base64(user:secret)), whose secret
    // the server's configuration holds; the tests set it and put it back.
    [Collection("Server")]
    public class WebApiTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this constructor and Dispose bracket every
        /// single test.
        /// </summary>
        public WebApiTests(StartedServer server)
        {
            mServer = server;
            // mConf holds the server configuration that ServerConf.Get returns, and the secret is
            // set on it for this test.
            mConf = ServerConf.Get().GetServerConfigData();
            // The previous secret is kept so that Dispose can put it back.
            mOldSecret = mConf.WebApiImpersonationSecretKey;
            mConf.WebApiImpersonationSecretKey = SECRET;
            // The header is built once: Basic followed by base64 of the user name, a colon and
            // SECRET.
            mImpersonation = "Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(Environment.UserName + ":" + SECRET));
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, whether it passed or failed, so a failing test
            // still restores the secret.
            mConf.WebApiImpersonationSecretKey = mOldSecret;
        }

        [Fact]
        public void HealthAnswersTheServerVersionWithoutCredentials()
        {
            (HttpStatusCode status, JsonElement body) = Call(HttpMethod.Get, "/api/v1/health", null, null);

            Assert.True(status == HttpStatusCode.OK, mLastText);
            // The health answer is read with no Authorization header.
            Assert.False(string.IsNullOrEmpty(body.GetProperty("version").GetString()));
        }

        [Theory]
        [InlineData("/api/v1/repos", null)]
        [InlineData("/api/v1/repos", "Basic d3Jvbmc6c2VjcmV0")]
        [InlineData("/api/v2/organizations/local/repositories/default/branches/1", null)]
        [InlineData("/api/v1/repos", "Bearer nobody:nopassword")]
        public void ACallWithoutValidCredentialsIsUnauthorized(string path, string auth)
        {
            // Each row is either a request with no Authorization header or a credential the server
            // refuses, on v1 and v2 paths alike. Each row must answer 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Call(HttpMethod.Get, path, null, auth).Item1);
        }

        /// <summary>
        /// The second server runs in a working mode of its own. It is disposed when the using block
        /// ends, along with the client.
        /// </summary>
        [Fact]
        public void APermissionsCallWithoutCredentialsIsUnauthorizedForAnUnknownName()
        {
            // In user/password mode a name that users.conf lacks resolves to no one.
            using (SecondServer server = new SecondServer(string.Empty,
                Server.Tests.Security.SignInTests.WorkingMode("UPWorkingMode")))
            using (HttpClient client = new HttpClient())
            {
                // The request has no Authorization header and names a user called nobody.
                HttpResponseMessage response = client.PostAsync("http://127.0.0.1:" + server.WebAdminPort
                    + "/api/v1/organizations/local/users/nobody/permissions",
                    new StringContent("{}", Encoding.UTF8, "application/json")).Result;

                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
        }

        // The listing (/api/v1/repos) builds every repository's model; the repository is read
        // by name here, as the storage tests leave a repository with zeroed branches behind.
        [Fact]
        public void ARepositoryIsCreatedAndReadByName()
        {
            // NewRepository asserts OK itself, so a failed creation stops the test here with the
            // response body.
            string repo = NewRepository();

            JsonElement read = Get("/api/v1/organizations/local/repos/" + repo);

            Assert.Equal(repo, read.GetProperty("name").GetString());
        }

        [Fact]
        public void BranchesAreCreatedAndListed()
        {
            string repo = NewRepository();

            (HttpStatusCode status, JsonElement created) = Call(HttpMethod.Post,
                "/api/v1/repos/" + repo + "/branches", "{\"name\":\"/main/task1\",\"changeset\":0}", mImpersonation);

            Assert.True(status == HttpStatusCode.OK, mLastText);
            Assert.Contains("/main/task1", Get("/api/v1/repos/" + repo + "/branches")
                .EnumerateArray().Select(b => b.GetProperty("name").GetString()));
        }

        [Fact]
        public void ChangesetsOfANewRepositoryHoldTheFirstOne()
        {
            string repo = NewRepository();

            JsonElement changesets = Get("/api/v1/repos/" + repo + "/changesets");

            // 0L makes Contains compare longs, matching the values GetInt64 selects.
            Assert.Contains(0L, changesets.EnumerateArray().Select(c => c.GetProperty("changesetId").GetInt64()));
        }

        [Fact]
        public void LabelsAreCreatedAndRead()
        {
            string repo = NewRepository();

            (HttpStatusCode status, JsonElement _) = Call(HttpMethod.Post,
                "/api/v1/repos/" + repo + "/labels", "{\"name\":\"BL001\",\"changeset\":0}", mImpersonation);

            Assert.True(status == HttpStatusCode.OK, mLastText);
            Assert.Equal("BL001", Get("/api/v1/repos/" + repo + "/labels/BL001").GetProperty("name").GetString());
        }

        [Fact]
        public void AV2CallAuthenticatesWithAnApiKeyItCreated()
        {
            string repo = NewRepository();
            // v2 addresses a branch by its numeric id, which the v1 main-branch call gives.
            long mainId = Get("/api/v1/repos/" + repo + "/main-branch").GetProperty("id").GetInt64();
            (HttpStatusCode status, JsonElement key) = Call(HttpMethod.Post,
                "/api/v2/organizations/local/api-keys/", "{\"description\":\"tests\"}", mImpersonation);
            Assert.True(status == HttpStatusCode.OK, mLastText);

            (status, JsonElement branch) = Call(HttpMethod.Get,
                "/api/v2/organizations/local/repositories/" + repo + "/branches/" + mainId, null,
                "ApiKey " + key.GetProperty("key").GetString());

            Assert.True(status == HttpStatusCode.OK, mLastText);
            Assert.Equal("/main", branch.GetProperty("name").GetString());
        }

        [Fact]
        public void ACheckinAddsADirectoryThatItemsHistoryDiffAndFindShow()
        {
            string repo = NewRepository();

            (HttpStatusCode status, JsonElement cset) = Call(HttpMethod.Post,
                "/api/v1/organizations/local/repos/" + repo + "/branch/main/checkin",
                "{\"comment\":\"add src\",\"changesetId\":0,\"changes\":[{\"changeType\":\"added\"," +
                "\"itemType\":\"dir\",\"path\":\"/src\",\"content\":\"" + Guid.Empty + "\"}]}", mImpersonation);
            Assert.True(status == HttpStatusCode.OK, mLastText);
            int id = cset.GetProperty("changesetId").GetInt32();

            Assert.Contains("\"src\"", Text("/api/v1/repos/" + repo + "/branch/main/items/"));
            Assert.Contains("add src", Text("/api/v1/repos/" + repo + "/branch/main/history/src"));
            Assert.Contains("/src", Text("/api/v1/repos/" + repo + "/diff/changeset/" + id));
            // The find query is "changeset where changesetid=" plus the id, URL-encoded with %20
            // for the spaces and %3D for the equals sign.
            Assert.Contains("add src", Text("/api/v1/repos/" + repo + "/find?query=changeset%20where%20changesetid%3D" + id));
        }

        [Fact]
        public void AV2ItemIsReadByAPathHoldingAPlus()
        {
            string repo = NewRepository();
            Post("/api/v1/organizations/local/repos/" + repo + "/branch/main/checkin",
                "{\"comment\":\"add a+b\",\"changesetId\":0,\"changes\":[{\"changeType\":\"added\"," +
                "\"itemType\":\"dir\",\"path\":\"/a+b\",\"content\":\"" + Guid.Empty + "\"}]}");
            long mainId = Get("/api/v1/repos/" + repo + "/main-branch").GetProperty("id").GetInt64();

            // %2B keeps the plus in the path from being read as a space; the item comes back as
            // "/a+b".
            Assert.Equal("/a+b", Get("/api/v2/organizations/local/repositories/" + repo +
                "/branches/" + mainId + "/items/a%2Bb").GetProperty("item").GetString());
        }

        [Fact]
        public void AnUploadedFileIsCheckedInReadBackAndAnnotated()
        {
            string repo = NewRepository();
            string org = "/api/v1/organizations/local/repos/" + repo;
            byte[] content = Encoding.UTF8.GetBytes("first line\n");
            // The upload is created first; its fileUploadId names both the chunk and the checkin's
            // content.
            string upload = Post(org + "/fileUpload", "{}").GetProperty("fileUploadId").GetString();

            // A single segment 0 carries the whole content, with its MD5 in uppercase hex in the
            // query, as the request asks for it.
            HttpRequestMessage chunk = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + mServer.WebAdminPort +
                org + "/fileUpload/" + upload + "?segment=0&md5=" + Convert.ToHexString(MD5.HashData(content)));
            chunk.Headers.TryAddWithoutValidation("Authorization", mImpersonation);
            chunk.Content = new ByteArrayContent(content);
            chunk.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The chunk is accepted with 204 and no body.
            using (HttpClient client = new HttpClient())
                Assert.Equal(HttpStatusCode.NoContent, client.Send(chunk).StatusCode);

            // The checkin refers to the upload twice, as fileUploadId and as the change's content,
            // and repeats the MD5 as the change's hash.
            Post(org + "/branch/main/checkin", "{\"comment\":\"add a\",\"changesetId\":0," +
                "\"fileUploadId\":\"" + upload + "\",\"changes\":[{\"changeType\":\"added\",\"itemType\":\"text\"," +
                "\"path\":\"/a.txt\",\"content\":\"" + upload + "\",\"hash\":{\"algorithm\":\"md5\",\"value\":\"" +
                Convert.ToHexString(MD5.HashData(content)) + "\"}}]}");

            // The revision id of the new file is read from the item's model on main.
            long revision = Get("/api/v1/repos/" + repo + "/branch/main/items/a.txt").GetProperty("revision").GetInt64();

            Assert.Equal("first line\n", Text("/api/v1/repos/" + repo + "/revisions/" + revision + "/data"));
            // A new repository has only changeset 0, so the checkin creates changeset 1, and the
            // one-line file annotates to it.
            Assert.Equal(1, Post("/api/v1/repos/" + repo + "/revisions/" + revision + "/annotate", "{}")
                .EnumerateArray().Single().GetProperty("changeset").GetInt32());
        }

        // A range that ends past the last byte of a revision is served up to that byte.
        [Fact]
        public void ARangePastTheEndOfARevisionIsServedUpToItsLastByte()
        {
            string repo = NewRepository();
            string org = "/api/v1/organizations/local/repos/" + repo;
            byte[] content = Encoding.UTF8.GetBytes("first line\n");
            string md5 = Convert.ToHexString(MD5.HashData(content));
            string upload = Post(org + "/fileUpload", "{}").GetProperty("fileUploadId").GetString();
            HttpRequestMessage chunk = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + mServer.WebAdminPort +
                org + "/fileUpload/" + upload + "?segment=0&md5=" + md5);
            chunk.Headers.TryAddWithoutValidation("Authorization", mImpersonation);
            chunk.Content = new ByteArrayContent(content);
            chunk.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using HttpClient client = new HttpClient();
            Assert.Equal(HttpStatusCode.NoContent, client.Send(chunk).StatusCode);
            Post(org + "/branch/main/checkin", "{\"comment\":\"add a\",\"changesetId\":0,\"fileUploadId\":\"" + upload +
                "\",\"changes\":[{\"changeType\":\"added\",\"itemType\":\"text\",\"path\":\"/a.txt\",\"content\":\"" +
                upload + "\",\"hash\":{\"algorithm\":\"md5\",\"value\":\"" + md5 + "\"}}]}");
            long revision = Get("/api/v1/repos/" + repo + "/branch/main/items/a.txt").GetProperty("revision").GetInt64();

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + mServer.WebAdminPort +
                "/api/v2/organizations/local/repositories/" + repo + "/revisions/" + revision + "/raw?stream=true");
            request.Headers.TryAddWithoutValidation("Authorization", mImpersonation);
            // The range asks for bytes 0 to 99. "first line\n" has only 11 bytes (0 to 10), so the
            // answer stops at byte 10.
            request.Headers.Range = new RangeHeaderValue(0, 99);
            HttpResponseMessage response = client.Send(request);

            // 206 shows the range was honoured rather than ignored.
            Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
            Assert.Equal("first line\n", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void TheHistoryOfTheRootHoldsTheFirstChangeset()
        {
            string repo = NewRepository();

            JsonElement history = Get("/api/v1/repos/" + repo + "/branch/main/history/");

            // The root's history holds changeset 0 even before any checkin.
            Assert.Contains(0, history.EnumerateArray().Select(r => r.GetProperty("changeset").GetInt32()));
        }

        [Fact]
        public void TheDiffBetweenAChangesetAndItselfIsEmpty()
        {
            string repo = NewRepository();

            JsonElement diff = Get("/api/v1/repos/" + repo + "/diff/changeset/0/0");

            // Every diff category must have no files; Assert.All also passes when there are no
            // categories.
            Assert.All(diff.GetProperty("diffs").EnumerateArray(),
                category => Assert.Empty(category.GetProperty("files").EnumerateArray()));
        }

        // The first changeset has no parent to be compared with.
        [Fact]
        public void TheDiffOfTheFirstChangesetCannotBeCalculated()
        {
            string repo = NewRepository();

            // The single-changeset diff compares with a parent, and the first changeset has none.
            Assert.Equal(HttpStatusCode.BadRequest,
                Call(HttpMethod.Get, "/api/v1/repos/" + repo + "/diff/changeset/0", null, mImpersonation).Item1);
        }

        [Fact]
        public void FindAnswersAQueryOnTheRepository()
        {
            string repo = NewRepository();

            JsonElement found = Get("/api/v1/repos/" + repo + "/find?query=changeset%20where%20changesetid%3D0");

            // changesetid=0 matches exactly the first changeset.
            Assert.Single(found.EnumerateArray());
        }

        [Fact]
        public void TheCurrentUserIsTheOneTheCallAuthenticatesAs()
        {
            // The impersonation header authenticates as the user the tests run as.
            Assert.Equal(Environment.UserName, Get("/api/v1/user").GetProperty("name").GetString());
        }

        [Fact]
        public void AnAccessTokenIsRefusedForAUserAndPasswordInNameWorkingMode()
        {
            (HttpStatusCode status, JsonElement _) = Call(HttpMethod.Post, "/api/v1/login/accesstoken",
                "{\"user\":\"" + Environment.UserName + "\",\"password\":\"any\"}", null);

            // The token request carries no Authorization header, and any password is refused in
            // this working mode.
            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Fact]
        public void ThePlugWebSocketEndpointAcceptsAConnection()
        {
            using ClientWebSocket socket = new ClientWebSocket();

            // Wait blocks until the handshake ends and throws if the connection is refused.
            socket.ConnectAsync(new Uri("ws://127.0.0.1:" + mServer.WebAdminPort + "/plug"), CancellationToken.None).Wait();

            Assert.Equal(WebSocketState.Open, socket.State);
        }

        [Fact]
        public void LockRulesOfTheOrganizationAreRead()
        {
            // The lock rules answer carries the organization's name.
            Assert.Equal("local", Get("/api/v2/organizations/local/lock-rules").GetProperty("name").GetString());
        }

        [Fact]
        public void MergeToIsCheckedBetweenABranchAndItsParent()
        {
            // The branch /main/task2 is created as a child of main at changeset 0.
            string repo = NewRepository();
            Post("/api/v1/repos/" + repo + "/branches", "{\"name\":\"/main/task2\",\"changeset\":0}");

            // The branch names in the path and in the query have no leading slash.
            JsonElement allowed = Get("/api/v1/repos/" + repo + "/mergeto/allowed/main/task2?to=main");

            Assert.Equal("OK", allowed.GetProperty("result").GetString());
        }

        [Fact]
        public void TriggersCodeReviewsAndSubscriptionsAreListed()
        {
            string repo = NewRepository();
            // No v1 call creates this trigger, so it is made through the server's trigger handler.
            // Its name is the repository's name, so the listing can be searched for it.
            ITriggerHandler triggers = mServer.Remote<ITriggerHandler>();
            TriggerInfo trigger = triggers.CreateTrigger(new TriggerInfo { Name = repo, Type = EnumTriggerType.rmrep,
                EventType = EnumTriggerEventType.after, Path = "true", Filter = string.Empty });
            // The listing is read before the trigger is deleted, so the assertion below sees the
            // trigger and no trigger is left behind if a later step fails.
            string listed = Text("/api/v1/triggers");
            triggers.DeleteTrigger(trigger);
            // The review covers the branch /main, and its id names the subscriptions path.
            long review = Post("/api/v1/repos/" + repo + "/codereview", "{\"title\":\"check main\"," +
                "\"status\":\"Under review\",\"object\":{\"type\":\"Branch\",\"spec\":\"/main\"}}").GetProperty("id").GetInt64();
            string subscriptions = "/api/v2/organizations/local/repositories/" + repo +
                "/code-reviews/" + review + "/subscriptions";
            // Subscribing answers Created and subscribes the caller.
            Assert.Equal(HttpStatusCode.Created, Call(HttpMethod.Post, subscriptions, null, mImpersonation).Item1);

            Assert.Contains("\"" + repo + "\"", listed);
            // The repository is new, so the only review created by the caller in it is this one.
            Assert.Equal(review, Get("/api/v1/repos/" + repo + "/codereviews?filter=CreatedByMe")
                .EnumerateArray().Single().GetProperty("id").GetInt64());
            Assert.Equal(Environment.UserName,
                Get(subscriptions).EnumerateArray().Single().GetProperty("user").GetString());
        }

        // Workspaces, workbenches and the storage API are off in the server's configuration.
        // (With the setting on, these answer 200, 200 and 400 for the missing branch guid.)
        [Theory]
        [InlineData("GET", "/api/v1/workspaces", null)]
        [InlineData("GET", "/api/v1/projects", null)]
        [InlineData("POST", "/api/v1/storage/0b6f0a4c-5d1e-4c2b-9a8f-2c7d3e4f5a6b/branch", "{}")]
        public void AnApiIsNotFoundWhileItsSettingIsOff(string method, string path, string body)
        {
            // A body is sent only for the storage call, which is a POST.
            Assert.Equal(HttpStatusCode.NotFound, Call(new HttpMethod(method), path, body, mImpersonation).Item1);
        }

        [Fact]
        public void ARepositoryNameWithAForbiddenCharacterIsRefused()
        {
            // The colon in the name is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "/api/v1/organizations/local/repos",
                "{\"name\":\"bad:name\"}", mImpersonation).Item1);
        }

        [Fact]
        public void AnUnknownRepositoryIsNotFound()
        {
            // The repository name matches no repository.
            Assert.Equal(HttpStatusCode.NotFound, Call(HttpMethod.Get,
                "/api/v1/repos/no-such-repo/branches", null, mImpersonation).Item1);
        }

        // The checks a checkin request goes through before anything is written.
        [Theory]
        [InlineData("main", "{\"changes\":[]}", HttpStatusCode.BadRequest)]
        [InlineData("nobranch", "{\"changesetId\":0,\"changes\":[]}", HttpStatusCode.NotFound)]
        [InlineData("main", "{\"changesetId\":99,\"changes\":[]}", HttpStatusCode.NotFound)]
        [InlineData("main", "{\"changesetId\":0,\"changes\":[]}", HttpStatusCode.BadRequest)]
        [InlineData("main", "{\"changesetId\":0,\"changes\":[{\"changeType\":\"renamed\",\"itemType\":\"dir\",\"path\":\"/a\"}]}", HttpStatusCode.BadRequest)]
        [InlineData("main", "{\"changesetId\":0,\"changes\":[{\"changeType\":\"added\",\"itemType\":\"folder\",\"path\":\"/a\"}]}", HttpStatusCode.BadRequest)]
        public void AnInvalidCheckinRequestIsRefused(string branch, string body, HttpStatusCode expected)
        {
            // Each row runs on a new repository, which has only changeset 0 and the branch main. A
            // missing changesetId is refused, as are an unknown branch, the unknown changeset 99,
            // an empty change list, a renamed change with no other data and the item type
            // "folder".
            string repo = NewRepository();

            Assert.Equal(expected, Call(HttpMethod.Post,
                "/api/v1/organizations/local/repos/" + repo + "/branch/" + branch + "/checkin", body, mImpersonation).Item1);
        }

        [Theory]
        [InlineData("branches", "{\"name\":\"/main/v2\",\"changeset\":0}", "/main/v2")]
        [InlineData("labels", "{\"name\":\"BLV2\",\"changeset\":0}", "BLV2")]
        public void V2CreatesAnObjectAndAnswersItWithCreated(string objects, string body, string name)
        {
            string repo = NewRepository();
            // v2 creates and lists at the same path, so the listing below reads back what the POST
            // made.
            string path = "/api/v2/organizations/local/repositories/" + repo + "/" + objects;

            (HttpStatusCode status, JsonElement created) = Call(HttpMethod.Post, path, body, mImpersonation);

            // v2 answers Created where v1 answers OK for the same kind of creation.
            Assert.True(status == HttpStatusCode.Created, mLastText);
            Assert.Equal(name, created.GetProperty("name").GetString());
            Assert.Contains("\"" + name + "\"", Text(path));
        }

        [Fact]
        public void V2AnswersAnUnknownRepositoryWithNotFoundProblem()
        {
            (HttpStatusCode status, JsonElement problem) = Call(HttpMethod.Get,
                "/api/v2/organizations/local/repositories/no-such-repo/branches", null, mImpersonation);

            Assert.Equal(HttpStatusCode.NotFound, status);
            // The body is a problem object whose status repeats the 404.
            Assert.Equal(404, problem.GetProperty("status").GetInt32());
        }

        [Fact]
        public void UsersListTheCaller()
        {
            Assert.Contains(Environment.UserName, Get("/api/v1/users").EnumerateArray()
                .Select(u => u.GetProperty("name").GetString()));
        }

        // Personal access tokens need a token-based working mode; the server runs in NameWorkingMode.
        [Fact]
        public void PersonalAccessTokensAreNotAvailableInNameWorkingMode()
        {
            // The call is authenticated but answered 501, because the server runs in
            // NameWorkingMode.
            Assert.Equal(HttpStatusCode.NotImplemented,
                Call(HttpMethod.Get, "/api/v1/personal-access-tokens", null, mImpersonation).Item1);
        }

        // The cloud and GalviLio APIs are served on Cloud2 servers only.
        [Fact]
        public void TheCloudApiIsNotServedOnAServerOfItsOwn()
        {
            // The path exists on a Cloud2 server, as CloudApiTests shows, but answers 404 here.
            Assert.Equal(HttpStatusCode.NotFound,
                Call(HttpMethod.Get, "/cloudapi/v1/organizations", null, mImpersonation).Item1);
        }

        [Fact]
        public void TheWebUiHostPageCarriesTheServerVersion()
        {
            // If /webui does not answer OK, an empty string is searched instead, so the assertion
            // fails.
            Assert.Contains("version: \"" + Get("/api/v1/health").GetProperty("version").GetString(),
                Call(HttpMethod.Get, "/webui", null, null).Item1 == HttpStatusCode.OK ? mLastText : "");
        }

        [Theory]
        [InlineData("v1", "/api/v1/repos")]
        [InlineData("internal", "/api/v1/repos")]
        public void SwaggerServesItsDocuments(string document, string path)
        {
            (HttpStatusCode status, JsonElement doc) = Call(HttpMethod.Get, "/swagger/" + document + "/swagger.json", null, null);

            Assert.True(status == HttpStatusCode.OK, mLastText);
            // Both the v1 and the internal documents must describe /api/v1/repos.
            Assert.True(doc.GetProperty("paths").TryGetProperty(path, out _));
        }

        // A merge-to that creates a shelve: the shelve is found by a query and deleted by its id.
        [Fact]
        public void AShelveCreatedByAMergeToIsFoundAndDeleted()
        {
            string repo = NewRepository();
            // /main/task starts at changeset 0, so the checkin on main below gives the merge-to
            // something to carry.
            Post("/api/v1/repos/" + repo + "/branches", "{\"name\":\"/main/task\",\"changeset\":0}");
            Post("/api/v1/organizations/local/repos/" + repo + "/branch/main/checkin",
                "{\"comment\":\"add src\",\"changesetId\":0,\"changes\":[{\"changeType\":\"added\"," +
                "\"itemType\":\"dir\",\"path\":\"/src\",\"content\":\"" + Guid.Empty + "\"}]}");

            // With createShelve the merge-to result is kept as a shelve, and changesetNumber holds
            // the shelve's id.
            int shelve = Post("/api/v1/repos/" + repo + "/mergeto", "{\"sourceType\":\"Branch\",\"source\":\"main\"," +
                "\"destination\":\"main/task\",\"comment\":\"shelved\",\"createShelve\":true}").GetProperty("changesetNumber").GetInt32();

            string find = "/api/v1/repos/" + repo + "/find?query=shelve%20where%20shelveid%3D" + shelve;
            Assert.Equal("shelved", Get(find).EnumerateArray().Single().GetProperty("comment").GetString());
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Delete,
                "/api/v1/repos/" + repo + "/shelve/" + shelve, null, mImpersonation).Item1);
            // After the delete, the same query finds nothing.
            Assert.Empty(Get(find).EnumerateArray());
        }

        // Shelve ids start at 2.
        [Fact]
        public void AShelveIdBelowTwoIsRefused()
        {
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Delete,
                "/api/v1/repos/" + NewRepository() + "/shelve/1", null, mImpersonation).Item1);
        }

        // No API creates an xlink: it is checked in through the server's own checkin, as the
        // storage API's checkin does. Its spec is read back, its changeset resolved on this server.
        [Theory]
        [InlineData("lib", HttpStatusCode.OK)]
        [InlineData("src", HttpStatusCode.BadRequest)]
        public void AnXlinkOfAChangesetIsReadBack(string path, HttpStatusCode expected)
        {
            // Two repositories are created: the xlink's target and the repository that holds the
            // xlink.
            string target = NewRepository();
            string repo = NewRepository();
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            RepositoryInfo repoInfo = repositories.GetRepositoryInfo(repo);
            SEID seid = new SEID(Environment.UserName, false);
            // The changed tree starts from the working tree of changeset 0 of the repository that
            // holds the xlink.
            ChangedNode changed = Codice.CM.Server.Merge.ChangedTreeOperations.BuildChangedNode(
                global::WebAdmin.WorkspaceApi.Controllers.GetWorkingTree.FromChangesetId(0, repoInfo.Id, 0, seid));
            // The xlink at /lib points at the target's changeset 0 through its GUID, on this
            // server's own port.
            Codice.CM.Server.Merge.ChangedTreeOperations.AddNode("/lib", null, new Xlink
            {
                GUID = Guid.NewGuid(),
                Name = "lib",
                Root = "/",
                ChangesetGuid = mServer.Remote<IItemHandler>().GetChangesetInfo(repositories.GetRepositoryInfo(target).Id, 0).GUID,
                RepSpec = RepositorySpec.BuildFromNameAndResolvedServer(target, "127.0.0.1:" + mServer.Port),
                RelativeServer = true
            }, 0, changed);
            // The checkin goes on the main branch with parent 0. Its created changeset id is where
            // the xlink is read.
            long changeset = global::WebAdmin.StorageApi.Controllers.Checkin.PerformCheckin(
                0, repoInfo.Id, mServer.Remote<IBranchHandler>().GetMainBranch(repoInfo.Id).Id, 0, Guid.Empty,
                "xlink", changed, false, seid, seid, Environment.MachineName).CreatedChangesetId;

            // /lib holds the xlink and answers 200. /src does not exist in that changeset and
            // answers 400.
            Assert.Equal(expected, Call(HttpMethod.Get,
                "/api/v1/repos/" + repo + "/xlinks/" + changeset + "/" + path, null, mImpersonation).Item1);
            if (expected == HttpStatusCode.OK)
                Assert.StartsWith("xlink:cs:0@" + target + "@", mLastText);
        }

        // A workspace item added earlier holds -10, the first id the sequence hands out.
        [Fact]
        public void ANewWorkspaceItemGetsAnIdNoAddedItemHolds()
        {
            // The root is unchanged. Its one added child holds -10.
            WorkspaceTreeChangedNode changes = new WorkspaceTreeChangedNode(string.Empty, new RevisionInfo(), TreeNodeStatus.Normal);
            changes.AddChild(new WorkspaceTreeChangedNode("new.txt", new RevisionInfo { ItemId = -10 }, TreeNodeStatus.Added));

            // -10 is already taken by an added item, so the sequence goes past it and hands out
            // -11.
            Assert.Equal(-11, global::WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree.AddedItemIdSequence.Build(changes).GetNext());
        }

        // In a workspace that ignores case, a rename that changes only the case of a name.
        [Fact]
        public void AWorkspaceItemIsRenamedChangingOnlyTheCaseOfItsName()
        {
            TreeNode workspace = new TreeNode(string.Empty, new RevisionInfo { Type = EnumRevisionType.enDirectory });
            workspace.AddChild(new TreeNode("readme.txt", new RevisionInfo { Type = EnumRevisionType.enTextFile, ItemId = 2 }));

            // OrdinalIgnoreCase makes "/readme.txt" and "/README.txt" the same name; the move must
            // rename the node rather than treat the target as existing.
            global::WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree.TreeOperations.Move("/readme.txt", "/README.txt",
                new WorkspaceTreeChangedNode(string.Empty, workspace.RevInfo, TreeNodeStatus.Normal), workspace,
                StringComparison.OrdinalIgnoreCase, new System.Collections.Generic.HashSet<TreeNode>());

            // The workspace still has a single child, now under the new case.
            Assert.Equal("README.txt", workspace.Children.Single().Name);
        }

        string NewRepository()
        {
            // 8 hex digits of a new guid give each test its own repository on the shared server.
            string name = "web" + Guid.NewGuid().ToString("N").Substring(0, 8);
            (HttpStatusCode status, JsonElement _) = Call(HttpMethod.Post,
                "/api/v1/organizations/local/repos", "{\"name\":\"" + name + "\"}", mImpersonation);
            Assert.True(status == HttpStatusCode.OK, mLastText);
            return name;
        }

        JsonElement Post(string path, string json)
        {
            (HttpStatusCode status, JsonElement body) = Call(HttpMethod.Post, path, json, mImpersonation);
            // Failures carry the response body as their message.
            Assert.True(status == HttpStatusCode.OK, mLastText);
            return body;
        }

        string Text(string path)
        {
            // Get asserts OK and sets mLastText, which is returned raw for substring checks.
            Get(path);
            return mLastText;
        }

        JsonElement Get(string path)
        {
            (HttpStatusCode status, JsonElement body) = Call(HttpMethod.Get, path, null, mImpersonation);
            Assert.True(status == HttpStatusCode.OK, mLastText);
            return body;
        }

        (HttpStatusCode, JsonElement) Call(HttpMethod method, string path, string json, string auth)
        {
            using HttpClient client = new HttpClient();
            // Each call builds its own client and request against the web admin port on 127.0.0.1.
            HttpRequestMessage request = new HttpRequestMessage(
                method, "http://127.0.0.1:" + mServer.WebAdminPort + path);
            // A null auth sends no Authorization header, which the unauthorized cases need.
            if (auth != null)
                request.Headers.TryAddWithoutValidation("Authorization", auth);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            HttpResponseMessage response = client.Send(request);
            // mLastText is set before any parsing, so assertion messages show the body even when
            // it is not JSON.
            string text = mLastText = response.Content.ReadAsStringAsync().Result;
            JsonElement body = default;
            // A body is parsed only when the content type mentions json and the text is not empty.
            // Otherwise the default JsonElement is returned, and reading a property from it
            // throws.
            if (response.Content.Headers.ContentType?.MediaType?.Contains("json") == true && text.Length > 0)
                body = JsonDocument.Parse(text).RootElement;
            return (response.StatusCode, body);
        }

        /// <summary>
        /// The impersonation secret that the constructor sets on the server configuration and puts
        /// into mImpersonation.
        /// </summary>
        const string SECRET = "web-api-tests";
        readonly StartedServer mServer;
        readonly ServerConfigData mConf;
        readonly string mOldSecret;
        readonly string mImpersonation;
        /// <summary>
        /// The body of the latest response, overwritten by every Call.
        /// </summary>
        string mLastText;
    }
}
