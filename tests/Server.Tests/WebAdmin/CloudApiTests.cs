/*
 * Tests the HTTP APIs that the Cloud2 server from the CloudServer fixture serves: organizations,
 * repositories, usage and triggers of the cloud API, organization creation on the unity API,
 * branching on the storage API, workspaces, and the jobs of workbenches. Each test writes its
 * request body as a JSON string and sends it through mCloud.Expect or mCloud.Call. Expect throws
 * with the response text when the status differs, and Call hands back the status and the parsed
 * body. Calls that queue a job answer Accepted, and WaitForJob polls the job until it ends. The
 * tests share one server and its organization 4242, so they work on fresh repository names or on
 * organization ids of their own.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;

using Server.Tests.Start;
using Xunit;

namespace Server.Tests.WebAdmin
{
    // The APIs that a Cloud2 server maps (cloud, GalviLio) and those that settings switch on
    // (storage, workspaces, workbenches), over HTTP on the second server's web port.
    [Collection("Server")]
    public class CloudApiTests : IClassFixture<CloudServer>
    {
        /// <summary>
        /// xUnit builds the CloudServer fixture once for every test of this class and disposes it
        /// after the last one; the StartedServer comes from the "Server" collection.
        /// </summary>
        public CloudApiTests(StartedServer server, CloudServer cloud)
        {
            mCloud = cloud;
        }

        // The organization's storage is made with it: the cloud API lists its repositories.
        [Fact]
        public void AnOrganizationCreatedThroughTheUnityApiIsServedByTheCloudApi()
        {
            // CreateOrganization posts to the unity API and throws unless it answers OK. The pair
            // 100004343 and "4343" has the same form as the fixture's 100004242 and "4242", and
            // the refused cases below break that form.
            mCloud.CreateOrganization(100004343, "4343");

            // The cloud API names the organization by its unityOrgId, here "4343". An empty array
            // shows that the organization has a storage to list from, even though it has no
            // repository yet.
            JsonElement repos = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get,
                "/cloudapi/v1/organizations/4343/repos", null);

            Assert.Empty(repos.EnumerateArray());
        }

        [Fact]
        public void TheCloudApiListsTheRepositoriesOfAnOrganization()
        {
            // NewRepository makes a name of "cloud" plus 8 hex digits in organization 4242 through
            // /api/v1, so this test reaches the same repository through the cloud API path.
            string repo = mCloud.NewRepository();

            JsonElement repos = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get,
                "/cloudapi/v1/organizations/" + CloudServer.ORG + "/repos", null);

            // Other tests add repositories to the shared organization 4242, so the test only
            // checks that the list contains this one.
            Assert.Contains(repo, repos.EnumerateArray().Select(r => r.GetProperty("name").GetString()));
        }

        [Fact]
        public void TheStorageApiBranchesARepositoryFromItsFirstChangeset()
        {
            // The storage API addresses a repository by its guid, which RepositoryGuid reads from
            // its /api/v1 model.
            string guid = RepositoryGuid(mCloud.NewRepository());
            Guid branch = Guid.NewGuid();

            JsonElement created = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post,
                CloudServer.Org("/storage/" + guid + "/branch"), "{\"branchGuid\":\"" + branch + "\",\"comment\":\"storage\"}");

            // The new branch is named after the guid sent in the body and sits at the top level,
            // as "/" followed by the guid.
            Assert.Equal("/" + branch, created.GetProperty("name").GetString());
            Assert.Equal("storage", created.GetProperty("comment").GetString());
        }

        [Fact]
        public void AWorkspaceLinkedToARepositoryIsCreatedAndListed()
        {
            string repo = mCloud.NewRepository();

            // targetServer has the form org@host:port and uses Server.Port, the server's own port,
            // not the web port that Call talks to. The answer's guid picks the workspace out of
            // the listing below.
            string guid = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, CloudServer.Org("/workspaces"),
                "{\"name\":\"ws-" + repo + "\",\"uvcsConnection\":{\"name\":\"c\",\"targetServer\":\"" + CloudServer.ORG +
                "@127.0.0.1:" + mCloud.Server.Port + "\",\"targetRepositoryName\":\"" + repo +
                "\",\"targetBranchName\":\"/main\"}}").GetProperty("guid").GetString();

            // Single fails when no workspace or more than one workspace has the guid, so it also
            // shows that creating a workspace adds exactly one entry.
            JsonElement workspace = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get, CloudServer.Org("/workspaces"), null)
                .GetProperty("workspaces").EnumerateArray().Single(w => w.GetProperty("guid").GetString() == guid);
            Assert.Equal(repo, workspace.GetProperty("uvcsConnections")[0]
                .GetProperty("target").GetProperty("repositoryName").GetString());
        }

        // The creation of a workbench is a job; the directory saved on a branch of it, promoted to
        // its main branch, is published to the linked repository by another job.
        [Fact]
        public void AWorkbenchCreatedByAJobPublishesAPromotedDirectoryToItsRepository()
        {
            string repo = mCloud.NewRepository();
            // NewWorkbench runs the creation job to completion and returns the workbench's path
            // under /api/v1/organizations/4242, which the calls below extend.
            string workbench = NewWorkbench(repo);

            // A new workbench branch answers Created rather than OK, and its branchGuid names it
            // in the calls that follow.
            string branch = mCloud.Expect(HttpStatusCode.Created, HttpMethod.Post, workbench + "/branches",
                "{\"name\":\"task\"}").GetProperty("branchGuid").GetString();
            // The items call names the branch and adds the directory /src to it.
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, workbench + "/items",
                "{\"branchGuid\":\"" + branch + "\",\"dirs\":[\"/src\"]}");
            // Promoting moves the branch's changes to the workbench's main branch; without this
            // step publishing fails, as PublishingFailsWhileNoPromoteOpenedTheCheckinGate shows.
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, workbench + "/branches/" + branch + "/promote", null);

            // WaitForJob reads the job's statusUrl every 100 ms, up to 300 times (about 30
            // seconds), until its status is no longer queued or running.
            JsonElement published = mCloud.WaitForJob(mCloud.Expect(HttpStatusCode.Accepted, HttpMethod.Post,
                workbench + "/changes/publish", "{\"comment\":\"published\"}"));

            // A failed job still answers its status with OK. LastText holds that final status
            // body, so the assertion message shows why the job failed.
            Assert.True(published.GetProperty("status").GetString() == "completed", mCloud.LastText);
            // The root item of the repository's main branch carries the comment of the changeset
            // that last changed it.
            JsonElement root = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get,
                CloudServer.Org("/repos/" + repo + "/branch/main/items/"), null);
            Assert.Equal("published", root.GetProperty("comment").GetString());
            // The repository was new before the publish, so the published /src is the root's first
            // child.
            Assert.Equal("src", root.GetProperty("children")[0].GetProperty("item").GetString());
        }

        // A changeset checked in on the linked repository is pulled into the workbench by a job.
        [Fact]
        public void AWorkbenchUpdateJobPullsAChangesetOfItsRepository()
        {
            string repo = mCloud.NewRepository();
            string workbench = NewWorkbench(repo);
            // The checkin names changeset 0 as its parent and adds the directory /docs. The
            // content of a directory is Guid.Empty. The answer's guid is what the update job must
            // report.
            string changeset = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, CloudServer.Org("/repos/" + repo + "/branch/main/checkin"),
                "{\"comment\":\"add docs\",\"changesetId\":0,\"changes\":[{\"changeType\":\"added\"," +
                "\"itemType\":\"dir\",\"path\":\"/docs\",\"content\":\"" + Guid.Empty + "\"}]}").GetProperty("guid").GetString();

            // The update job takes an empty object as its body.
            JsonElement updated = mCloud.WaitForJob(mCloud.Expect(HttpStatusCode.Accepted, HttpMethod.Post,
                workbench + "/changes/update", "{}"));

            Assert.True(updated.GetProperty("status").GetString() == "completed", mCloud.LastText);
            Assert.Equal(changeset, updated.GetProperty("result").GetProperty("vcsLoadedChangeset").GetString());
            // Call does not throw on a failed status; the status name put in front of LastText
            // cannot contain "docs" in quotes, so the match rests on the tree's body.
            Assert.Contains("\"docs\"", mCloud.Call(HttpMethod.Get, workbench + "/trees/", null).Item1 + mCloud.LastText);
        }

        // Only changes promoted to the workbench's main branch are published.
        [Fact]
        public void PublishingFailsWhileNoPromoteOpenedTheCheckinGate()
        {
            string workbench = NewWorkbench(mCloud.NewRepository());
            // Without a branchGuid the directory is added without a branch being promoted, which
            // leaves the checkin gate closed.
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, workbench + "/items", "{\"dirs\":[\"/src\"]}");

            // The publish is still accepted as a job. The refusal shows up only in the job's final
            // status.
            JsonElement published = mCloud.WaitForJob(mCloud.Expect(HttpStatusCode.Accepted, HttpMethod.Post,
                workbench + "/changes/publish", "{\"comment\":\"published\"}"));

            Assert.Equal("failed", published.GetProperty("status").GetString());
            // The gate's error code comes back in the job's error property.
            Assert.Equal("WORKSPACE_CHECKIN_GATE_CHECK_FAILED", published.GetProperty("error").GetString());
        }

        [Theory]
        [InlineData("/cloudapi/v1/organizations/4242/repos", "GET", null, HttpStatusCode.Unauthorized)]
        [InlineData("/cloudapi/v1/organizations/4242/repos", "GET", "wrong-key", HttpStatusCode.Unauthorized)]
        [InlineData("/unity/api/v1/organizations/4242/reset-permissions", "POST", "wrong-key", HttpStatusCode.Forbidden)]
        public void TheCloudAndUnityApisRefuseACallWithoutTheCloudKey(
            string path, string method, string key, HttpStatusCode expected)
        {
            // A null key leaves out the PlasticSCM-Cloud-Key header, while the impersonation
            // Authorization header is still sent. The cloud API answers Unauthorized to a missing
            // or wrong key, and the unity API answers Forbidden.
            Assert.Equal(expected, mCloud.Call(new HttpMethod(method), path, null, key).Item1);
        }

        [Theory]
        [InlineData("{\"id\":100005555,\"owner\":\"o\",\"unityOrgId\":\"0555\"}")]
        [InlineData("{\"id\":5555,\"owner\":\"o\",\"unityOrgId\":\"5555\"}")]
        public void AUnityOrganizationWithAnInvalidIdIsRefused(string body)
        {
            // Each row holds an id and a unityOrgId of a form that differs from the pairs the
            // tests create.
            Assert.Equal(HttpStatusCode.BadRequest,
                mCloud.Call(HttpMethod.Post, "/unity/api/v1/organizations", body).Item1);
        }

        // The storage API checks the branch guid before it looks the repository up.
        [Theory]
        [InlineData(true, "{\"comment\":\"c\"}", HttpStatusCode.BadRequest)]
        [InlineData(false, "{\"branchGuid\":\"0b6f0a4c-5d1e-4c2b-9a8f-2c7d3e4f5a6b\"}", HttpStatusCode.NotFound)]
        public void TheStorageApiRefusesABranchWithoutGuidOrRepository(bool bKnownRepository, string body, HttpStatusCode expected)
        {
            // The first row has a known repository and a body without branchGuid, which is refused
            // with 400. The second row has a random guid and a valid branchGuid, which gives 404.
            // Together they show that the guid is checked before the repository.
            string guid = bKnownRepository ? RepositoryGuid(mCloud.NewRepository()) : Guid.NewGuid().ToString();

            Assert.Equal(expected, mCloud.Call(HttpMethod.Post, CloudServer.Org("/storage/" + guid + "/branch"), body).Item1);
        }

        [Fact]
        public void AWorkspaceConnectionWithoutTargetServerIsRefused()
        {
            // The connection has neither a name nor a targetServer.
            Assert.Equal(HttpStatusCode.BadRequest, mCloud.Call(HttpMethod.Post, CloudServer.Org("/workspaces"),
                "{\"name\":\"ws\",\"uvcsConnection\":{\"targetRepositoryName\":\"r\",\"targetBranchName\":\"/main\"}}").Item1);
        }

        [Fact]
        public void AWorkbenchOfAnUnknownProjectIsNotFound()
        {
            // A random project guid matches no project.
            Assert.Equal(HttpStatusCode.NotFound, mCloud.Call(HttpMethod.Post,
                CloudServer.Org("/projects/" + Guid.NewGuid() + "/workbenches"), "{\"name\":\"wb\"}").Item1);
        }

        [Fact]
        public void AnOrganizationCreatedThroughTheCloudApiIsReadBack()
        {
            // The organization is created by name and id through the cloud API rather than the
            // unity API, with the current user as its owner.
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, "/cloudapi/v1/organizations",
                "{\"id\":100007777,\"name\":\"acme\",\"owner\":\"" + Environment.UserName + "\"}");

            JsonElement read = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get, "/cloudapi/v1/organizations/acme", null);

            // GetUInt32 matches the unsigned form of the id that was posted.
            Assert.Equal(100007777u, read.GetProperty("id").GetUInt32());
        }

        [Fact]
        public void TheUsageOfAnOrganizationIsCalculatedAndItsSubmitNumberRaised()
        {
            string org = "/cloudapi/v1/organizations/" + CloudServer.ORG;

            // The usages come back as an object keyed by organization name.
            JsonElement usage = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, "/cloudapi/v1/organizations/calculate-usage",
                "{\"organizationNames\":[\"" + CloudServer.ORG + "\"]}").GetProperty("organizationUsages");
            // The current submit number is read first, so the raise can be checked against it. For
            // example, if it reads 3, the raise must answer 4.
            long before = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get, org + "/usage/submit-number", null)
                .GetProperty("submitNumber").GetInt64();

            Assert.Equal(CloudServer.ORG, usage.GetProperty(CloudServer.ORG).GetProperty("organizationName").GetString());
            Assert.Equal(before + 1, mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, org + "/usage/submit-number/raise", null)
                .GetProperty("submitNumber").GetInt64());
        }

        // The cloud API answers its errors in the body, with the error's code.
        [Theory]
        [InlineData("GET", "/cloudapi/v1/organizations/nosuchorg", null, "OrganizationNotFound")]
        [InlineData("POST", "/cloudapi/v1/organizations", "{\"id\":100004242,\"name\":\"4242\"}", "OrganizationAlreadyExists")]
        [InlineData("DELETE", "/cloudapi/v1/organizations/4242?confirm=other", null, "InvalidInput")]
        [InlineData("DELETE", "/cloudapi/v1/organizations/4242?confirm=4242", null, "Forbidden")]
        [InlineData("POST", "/cloudapi/v1/organizations/4242/groups/developers", null, "Forbidden")]
        public void TheCloudApiAnswersARefusedOrganizationCallWithItsErrorCode(
            string method, string path, string body, string errorCode)
        {
            // The cloud API answers these refusals with 200 and puts the code in error.errorCode.
            // Organization 4242 already exists through the fixture. A confirm that differs from
            // the name is invalid input. A matching confirm is refused because 4242 is not
            // disabled, which ADisabledOrganizationIsErasedWithItsStorage does first.
            JsonElement error = mCloud.Expect(HttpStatusCode.OK, new HttpMethod(method), path, body);

            Assert.Equal(errorCode, error.GetProperty("error").GetProperty("errorCode").GetString());
        }

        [Fact]
        public void AnEditedTriggerKeepsItsRepositoryType()
        {
            string triggers = "/cloudapi/v1/organizations/" + CloudServer.ORG + "/triggers";
            string path = "\"path\":\"webtrigger http://127.0.0.1/hook\"";
            // The trigger is created through the cloud API with the repository type
            // WorkspaceStorage. The answer nests the trigger, together with its id.
            long id = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, triggers, "{\"name\":\"storage-hook\"," +
                "\"type\":\"after-mkrep\"," + path + ",\"filter\":\"\",\"repositoryType\":\"WorkspaceStorage\"}")
                .GetProperty("trigger").GetProperty("id").GetInt64();

            // The PATCH body leaves out repositoryType, so the read below shows the edit did not
            // reset it.
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Patch, triggers + "/" + id, "{\"name\":\"storage-hook2\"," + path + "}");

            Assert.Equal("WorkspaceStorage", mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get, triggers + "/" + id, null)
                .GetProperty("trigger").GetProperty("repositoryType").GetString());
        }

        // The replacement would clash with a trigger of its new repository type: it is refused
        // before the trigger it replaces is deleted.
        [Fact]
        public void AReplaceRefusedInAnotherRepositoryTypeKeepsTheTrigger()
        {
            string triggers = "/api/v2/organizations/" + CloudServer.ORG + "/triggers";
            // A random suffix keeps the trigger names apart across runs on the shared
            // organization.
            string name = "hook" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The string stops inside the path value; each use below appends the rest of the path,
            // the repository type and the closing brace.
            string trigger = "{\"name\":\"" + name + "\",\"types\":[\"after-rmrep\"],\"filter\":\"\"," +
                "\"path\":\"webtrigger http://127.0.0.1/" + name;
            long id = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, triggers, trigger + "a\",\"repositoryType\":\"VCS\"}")
                .GetProperty("entities")[0].GetProperty("id").GetInt64();
            // The second trigger has the same name with path suffix "b", in WorkspaceStorage.
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, triggers, trigger + "b\",\"repositoryType\":\"WorkspaceStorage\"}");

            // Moving the first trigger into WorkspaceStorage would clash with the second one, so
            // the PUT answers Conflict.
            Assert.Equal(HttpStatusCode.Conflict, mCloud.Call(HttpMethod.Put, triggers + "/" + id,
                trigger + "a\",\"repositoryType\":\"WorkspaceStorage\"}").Item1);
            // The first trigger's id is still listed after the refused replace.
            Assert.Contains(id, mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get, triggers, null)
                .GetProperty("triggers").EnumerateArray().Select(t => t.GetProperty("id").GetInt64()));
        }

        // The same for a replacement that changes the trigger's type (the path's first word).
        [Fact]
        public void AReplaceRefusedForAnotherTriggerTypeKeepsTheTrigger()
        {
            string triggers = "/api/v2/organizations/" + CloudServer.ORG + "/triggers";
            string name = "hook" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string trigger = "{\"name\":\"" + name + "\",\"types\":[\"after-rmrep\"],\"filter\":\"\"," +
                "\"path\":\"webtrigger";
            long id = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, triggers, trigger + " http://127.0.0.1/" + name + "\"}")
                .GetProperty("entities")[0].GetProperty("id").GetInt64();
            // The second trigger has the type webtrigger-slack, with the path prefix "b" plus the
            // name.
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, triggers, trigger + "-slack http://127.0.0.1/b" + name + "\"}");

            // The replacement changes only the first word of the path, to webtrigger-slack, which
            // clashes with the second trigger.
            Assert.Equal(HttpStatusCode.Conflict, mCloud.Call(HttpMethod.Put, triggers + "/" + id,
                trigger + "-slack http://127.0.0.1/" + name + "\"}").Item1);
            Assert.Contains(id, mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get, triggers, null)
                .GetProperty("triggers").EnumerateArray().Select(t => t.GetProperty("id").GetInt64()));
        }

        // Read-only mode refuses changes; the allow list is still read.
        [Fact]
        public void TheNetworkAllowListIsReadWhileTheOrganizationIsReadOnly()
        {
            // The organization is one of its own, so read-only mode does not affect 4242 for the
            // other tests.
            mCloud.CreateOrganization(100004646, "4646");
            string org = "/cloudapi/v1/organizations/4646";
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Post, org + "/networkallowlist", "{\"allowList\":\"10.0.0.1\"}");
            // The allow list is stored before read-only mode is switched on, because afterwards
            // the change would be refused.
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Patch, org, "{\"readOnlyMode\":\"enabled\"}");

            JsonElement read = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get, org + "/networkallowlist", null);

            // TryGetProperty with LastText as the message shows the whole answer if the list is
            // missing.
            Assert.True(read.TryGetProperty("allowList", out JsonElement allowList), mCloud.LastText);
            Assert.Equal("10.0.0.1", allowList.GetString());
        }

        // A disabled organization is erased: its storage folder and its blob container go, and its
        // name with them.
        [Fact]
        public void ADisabledOrganizationIsErasedWithItsStorage()
        {
            mCloud.CreateOrganization(100004545, "4545");
            string org = "/cloudapi/v1/organizations/4545";
            // The organization's storage folder is named after its numeric id, under jet in the
            // server's folder.
            string storage = Path.Combine(mCloud.Server.Dir, "jet", "org_100004545");
            Assert.True(Directory.Exists(storage));
            // The container holds a blob, so its deletion is checked on a container that has
            // content.
            var blobs = new Azure.Storage.Blobs.BlobServiceClient(Storage.Emulators.AzuriteConnectionString())
                .GetBlobContainerClient("org-100004545");
            blobs.CreateIfNotExists();
            blobs.UploadBlob("blob", BinaryData.FromString("data"));
            // An organization must be disabled before it can be erased; for 4242, which is not
            // disabled, the DELETE answers Forbidden.
            mCloud.Expect(HttpStatusCode.OK, HttpMethod.Patch, org, "{\"status\":\"disabled\"}");

            JsonElement erased = mCloud.Expect(HttpStatusCode.OK, HttpMethod.Delete, org + "?confirm=4545", null);

            Assert.False(erased.TryGetProperty("error", out _), mCloud.LastText);
            Assert.False(Directory.Exists(storage));
            // The container goes away some time after the answer. The loop polls it up to 100
            // times at 100 ms, about 10 seconds.
            for (int i = 0; i < 100 && blobs.Exists().Value; i++)
                System.Threading.Thread.Sleep(100);
            Assert.False(blobs.Exists().Value);
            // Once erased, the name reads as unknown.
            Assert.Equal("OrganizationNotFound", mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get, org, null)
                .GetProperty("error").GetProperty("errorCode").GetString());
        }

        string NewWorkbench(string repo)
        {
            // A project name of "p-" plus the repository's name is unique per repository. Creating
            // a project answers Created.
            string project = mCloud.Expect(HttpStatusCode.Created, HttpMethod.Post, CloudServer.Org("/projects"),
                "{\"name\":\"p-" + repo + "\"}").GetProperty("guid").GetString();

            // Creating the workbench is a job linked to the repository by name. Its result carries
            // workbenchGuid.
            JsonElement created = mCloud.WaitForJob(mCloud.Expect(HttpStatusCode.Accepted, HttpMethod.Post,
                CloudServer.Org("/projects/" + project + "/workbenches"), "{\"name\":\"wb\",\"vcsRepository\":\"" + repo + "\"}"));

            // If the job did not complete, every test built on this workbench fails here with the
            // job's last status body.
            Assert.True(created.GetProperty("status").GetString() == "completed", mCloud.LastText);
            return CloudServer.Org("/projects/" + project + "/workbenches/" +
                created.GetProperty("result").GetProperty("workbenchGuid").GetString());
        }

        string RepositoryGuid(string repo)
        {
            // The guid comes from the repository's model under the fixture's organization.
            return mCloud.Expect(HttpStatusCode.OK, HttpMethod.Get, CloudServer.Org("/repos/" + repo), null)
                .GetProperty("guid").GetString();
        }

        readonly CloudServer mCloud;
    }
}
