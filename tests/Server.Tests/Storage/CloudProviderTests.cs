using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using GoogleCloudStorageServer;
using Server.Tests.Start;
using TencentCosServer;
using Xunit;

namespace Server.Tests.Storage
{
    // The Google and Tencent blob providers, each the one provider of jet.conf, against their
    // stand-ins (stubs/) through jet.conf's cloudbaseuri; the cloud settings the datalayer
    // refuses; jetconvert upload (to azurite) and shrink.
    [Collection("Server")]
    public class CloudProviderTests
    {
        public CloudProviderTests(StartedServer server)
        {
            mServer = server;
        }

        // Through the storage client library, or through the storage's own HTTP calls.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WithGoogleInJetConfTheFileDataGoesToTheBucketAndDownloadsFromIt(bool bHttpApi)
        {
            using (var google = new GoogleCloudStorageStandIn("jetbucket"))
            {
                WriteThenReadFromTheCloud(GoogleLines(google, bHttpApi),
                    () => google.ObjectNames("jetbucket").Count);
            }
        }

        // With deletion on schedule, erasing a deleted repository queues the deletion of its blobs,
        // which the delete worker does in the bucket (listing them, then deleting them), also when
        // the bucket lists them larger than 2 GB.
        [Theory]
        [InlineData("google")]
        [InlineData("tencent")]
        [InlineData("tencent, listed large")]
        public void ADeletedRepositoryHasItsBlobsDeletedFromTheBucket(string provider)
        {
            using (var google = new GoogleCloudStorageStandIn("jetbucket"))
            using (var cos = provider == "tencent, listed large" ?
                new LargeListedCosStandIn() : new TencentCosStandIn("AKIDjet", "secret"))
            {
                Func<int> objectCount = provider == "google" ?
                    () => google.ObjectNames("jetbucket").Count : () => cos.Keys().Count;
                string id = Guid.NewGuid().ToString("N").Substring(0, 8);
                WithJetConf(CacheLines(id, "w") +
                    (provider == "google" ? GoogleLines(google, false) : TencentLines(cos, "secret")) +
                    "deletereposonschedule=true\ndeletereposonschedulegraceperioddays=-9127\n", () =>
                {
                    RepositoryInfo rep = CreateRepository();
                    SetData(rep.Id, 5, Encoding.UTF8.GetBytes("to delete"));
                    SetData(rep.Id, 6, Encoding.UTF8.GetBytes("to delete too"));
                    Assert.True(Poll(() => objectCount() == 2));

                    mServer.Remote<IRepositoryHandler>().DeleteRepository(rep.Id);

                    Assert.True(Poll(() => objectCount() == 0));
                });
            }
        }

        [Fact]
        public void WithTencentInJetConfTheFileDataGoesToTheBucketAndDownloadsFromIt()
        {
            using (var cos = new TencentCosStandIn("AKIDjet", "secret"))
            {
                WriteThenReadFromTheCloud(TencentLines(cos, "secret"), () => cos.Keys().Count);
            }
        }

        // The bucket refuses the request's signature: nothing is uploaded, the data stays in the
        // write cache and is read from there.
        [Fact]
        public void ABucketThatAnswersAnErrorLeavesTheDataInTheWriteCache()
        {
            using (var cos = new TencentCosStandIn("AKIDjet", "secret"))
            {
                string id = Guid.NewGuid().ToString("N").Substring(0, 8);
                WithJetConf(CacheLines(id, "w") + TencentLines(cos, "another secret"), () =>
                {
                    RepositoryInfo rep = CreateRepository();
                    byte[] content = Encoding.UTF8.GetBytes("refused " + id);
                    SetData(rep.Id, 3, content);

                    Assert.True(Poll(() => cos.Refused > 0));
                    Assert.Empty(cos.Keys());
                    Assert.NotEmpty(Directory.EnumerateFiles(Path.Combine(mServer.Dir, "w" + id), "*", SearchOption.AllDirectories));
                    Assert.Equal(content, GetData(rep.Id, 3));
                });
            }
        }

        // jetconvert upload, as its usage gives it, reads the storage through a jet.conf and
        // uploads the blobs of its repositories' file revisions to the provider of --cloudconf;
        // from a storage with no repositories it has nothing to upload, and succeeds.
        [Fact]
        public void JetconvertUploadPutsTheBlobsOfACheckedInFileInTheAzureContainer()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            var container = new Azure.Storage.Blobs.BlobServiceClient(Emulators.AzuriteConnectionString())
                .GetBlobContainerClient("conv" + id);

            string emptyStorage = Path.Combine(mServer.Dir, "empty" + id);
            Directory.CreateDirectory(Path.Combine(emptyStorage, "repositories"));
            DatalayerFs.MemoryMappedStorageFile.Create(Path.Combine(emptyStorage, "repositories", "repositories.dat"), 3);
            JetconvertUpload(id, emptyStorage);
            Assert.False(container.Exists().Value);

            RepositoryInfo rep = CreateRepository();
            new Server.Tests.ServerCore.HandlerTests(mServer).CheckIn(
                rep, mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id, 0, "a.txt", "to the cloud\n");
            JetconvertUpload(id, Path.Combine(mServer.Dir, "jet"));

            var blob = Assert.Single(container.GetBlobs(), b => b.Name.StartsWith("rep" + rep.Id + "/blobs/"));
            Assert.Equal("to the cloud\n", container.GetBlobClient(blob.Name).DownloadContent().Value.Content.ToString());
            Assert.False(Directory.Exists(Path.Combine(mServer.Dir, "stage" + id)));
        }

        void JetconvertUpload(string id, string storage)
        {
            string jetConf = Path.Combine(mServer.Dir, "jetconvert-" + id + ".conf");
            File.WriteAllText(jetConf, "basepath=" + storage + "\n");
            string cloudConf = Path.Combine(mServer.Dir, "cloud-" + id + ".conf");
            File.WriteAllText(cloudConf, "serverid=conv" + id + "\ncloudconnectionstringazure=" + Emulators.AzuriteConnectionString() + "\n");

            RunLoader("jetconvert", "upload",
                "--cloudconf=" + cloudConf, "--jetconf=" + jetConf, "--cachepath=" + Path.Combine(mServer.Dir, "stage" + id));
        }

        // jetconvert shrink, run after the upload, copies a repository's blobs folder keeping only
        // the blobs that are not file data (comments).
        [Fact]
        public void JetconvertShrinkKeepsTheCommentsAndDropsTheFileData()
        {
            RepositoryInfo rep = CreateRepository();
            new Server.Tests.ServerCore.HandlerTests(mServer).CheckIn(
                rep, mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id, 0, "kept.txt", "file data to drop\n");

            string destination = Path.Combine(mServer.Dir, "shrunk" + rep.Id.Id);
            RunLoader("jetconvert", "shrink",
                "--blobssource=" + Path.Combine(mServer.Dir, "jet", "rep_" + rep.Id.Id, "blobs"),
                "--blobsdestination=" + destination);

            string blobs = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(destination, "blobs.dat")));
            Assert.Contains("add kept.txt", blobs);
            Assert.DoesNotContain("file data to drop", blobs);
        }

        // The cloud settings the datalayer refuses on reload: a write cache with no provider to
        // empty it, a provider with no folder for its delete requests, a server id that is no
        // valid cloud folder name.
        [Theory]
        [InlineData(false, false, "srvok", "Cloud storage is not configured")]
        [InlineData(true, false, "srvok", "jet.conf cloudblobdeleterequestsstoragepath is not correctly configured")]
        [InlineData(true, true, "bad id", "The 'serverid' value in the jet.conf file is not a valid one: 'bad id'")]
        public void JetConfCloudSettingsThatCannotWorkFailTheReload(
            bool bProvider, bool bDeletesFolder, string serverId, string error)
        {
            using (var cos = new TencentCosStandIn("AKIDjet", "secret"))
            {
                string lines = "serverid=" + serverId + "\n" + (bProvider ?
                    TencentLines(cos, "secret") :
                    "cloudblobwritecache=" + Path.Combine(mServer.Dir, "wc" + Guid.NewGuid().ToString("N")) + "\n");
                if (bDeletesFolder)
                    lines += "cloudblobdeleterequestsstoragepath=" + Path.Combine(mServer.Dir, "dr" + Guid.NewGuid().ToString("N")) + "\n";

                Exception e = Assert.ThrowsAny<Exception>(() => WithJetConf(lines, () => { }));
                Assert.Contains(error, e.Message);
            }
            Assert.NotNull(CreateRepository());
        }

        // jetconvert upload refuses a --cloudconf without a valid server id, with no provider or
        // with more than one.
        [Theory]
        [InlineData("googlecloudbucket=b\n", "requires setting a valid 'serverid'")]
        [InlineData("serverid=srvok\n", "At least a cloud provider must be configured")]
        [InlineData("serverid=srvok\ngooglecloudbucket=b\ncloudsecretidtencent=AKID\n", "More than one cloud provider defined")]
        public void JetconvertUploadRefusesACloudConfThatCannotWork(string cloudConf, string error)
        {
            string file = Path.Combine(mServer.Dir, "cloudconf-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, cloudConf);

            Exception e = Assert.ThrowsAny<Exception>(() => RunLoader("jetconvert", "upload", "--cloudconf=" + file));
            Assert.Contains(error, e.Message);
        }

        internal string GoogleLines(GoogleCloudStorageStandIn google, bool bHttpApi)
        {
            string keyFile = Path.Combine(mServer.Dir, "google-key-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(keyFile, google.ServiceAccountKeyJson());
            return "googlecloudbucket=jetbucket\ngooglecloudprivatekeyfile=" + keyFile + "\n" +
                "cloudbaseuri=" + google.BaseUrl + "/\ngooglecloudusehttpapi=" + bHttpApi + "\n";
        }

        internal static string TencentLines(TencentCosStandIn cos, string secretKey)
        {
            return "cloudbuckettencent=jetbucket-1250000000\ncloudregiontencent=ap-guangzhou\n" +
                "cloudsecretidtencent=AKIDjet\ncloudsecretkeytencent=" + secretKey + "\n" +
                "cloudbaseuri=" + cos.BaseUrl + "/\n";
        }

        // Data set through the item handler is uploaded from the write cache (which empties);
        // then, with new caches, it downloads back from the bucket.
        void WriteThenReadFromTheCloud(string providerLines, Func<int> objectCount)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            byte[] content = Encoding.UTF8.GetBytes("cloud content " + id);
            RepositoryInfo rep = null;

            WithJetConf(CacheLines(id, "w") + providerLines, () =>
            {
                rep = CreateRepository();
                SetData(rep.Id, 7, content);

                Assert.True(Poll(() => objectCount() > 0));
                Assert.True(Poll(() => !Directory.EnumerateFiles(
                    Path.Combine(mServer.Dir, "w" + id), "*", SearchOption.AllDirectories).Any()));
            });

            WithJetConf(CacheLines(id, "w2") + providerLines,
                () => Assert.Equal(content, GetData(rep.Id, 7)));
        }

        // The cache and delete request folders, made as an administrator makes them.
        internal string CacheLines(string id, string writeCache)
        {
            foreach (string folder in new[] { writeCache + id, writeCache + "r" + id, "d" + id })
                Directory.CreateDirectory(Path.Combine(mServer.Dir, folder));

            return "serverid=srv" + id + "\n" +
                "cloudblobwritecache=" + Path.Combine(mServer.Dir, writeCache + id) + "\n" +
                "cloudblobreadcache=" + Path.Combine(mServer.Dir, writeCache + "r" + id) + "\n" +
                "cloudblobdeleterequestsstoragepath=" + Path.Combine(mServer.Dir, "d" + id) + "\n";
        }

        // Runs the program with the arguments; it must exit with 0.
        static void RunLoader(params string[] args)
        {
            int exitCode = Server.Tests.Start.SubcommandTests.Run(string.Empty, out string output, args);
            Assert.True(exitCode == 0, exitCode + ": " + output);
        }

        internal static bool Poll(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }

        internal void SetData(RepId repId, long revId, byte[] content) => mServer.Remote<IItemHandler>().SetObjectData(
            repId, revId, new ObjectDataInfo { Id = revId, Data = content, bLastSegment = true }, 0);

        byte[] GetData(RepId repId, long revId)
        {
            PacketFileReader reader = mServer.Remote<IItemHandler>().GetObjectsData(
                repId, new[] { revId }, new[] { EnumDataType.enData }, new ulong[] { 0 }).GetReader();
            try { return reader.ReadFileData().Data; } finally { reader.CloseRead(); }
        }

        RepositoryInfo CreateRepository()
        {
            return new Server.Tests.ServerCore.HandlerTests(mServer).NewRepository();
        }

        // The datalayer built, through the code's test path, from the shipped jet.conf with the
        // storage folder and the given lines; the storage the start set up is put back afterwards.
        internal void WithJetConf(string lines, Action action)
        {
            string jet = Path.Combine(mServer.Dir, "jet");
            string conf = Path.Combine(mServer.Dir, "jet-" + Guid.NewGuid().ToString("N") + ".conf");
            File.WriteAllText(conf, File.ReadAllText(ServerConf.Get().GetFsConfFilePath()) + lines);
            try
            {
                Datalayer.InitializeForTesting(DatalayerFs.FsConfParser.ParseFile(conf, jet));
                action();
            }
            finally
            {
                Datalayer.SetDatalayerParameters(jet, null, null, SilentActiveAlertChannel.Instance);
            }
        }

        readonly StartedServer mServer;

        // The Tencent stand-in, whose listing gives every object a size of 3 GB.
        class LargeListedCosStandIn : TencentCosStandIn
        {
            internal LargeListedCosStandIn() : base("AKIDjet", "secret")
            {
            }

            protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
            {
                if (request.HttpMethod != "GET" || request.Url.AbsolutePath != "/")
                {
                    base.Handle(request, response);
                    return;
                }

                string prefix = System.Web.HttpUtility.ParseQueryString(request.Url.Query)["prefix"] ?? string.Empty;
                Reply(response, 200, "application/xml", new XElement("ListBucketResult",
                    new XElement("IsTruncated", "false"),
                    Keys().Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).Select(k => new XElement("Contents",
                        new XElement("Key", k), new XElement("Size", 3L * 1024 * 1024 * 1024)))).ToString());
            }
        }
    }
}
