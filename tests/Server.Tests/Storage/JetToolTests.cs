using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;
using Codice.CM.Loader.JetTool;
using Codice.CM.Server;
using DatalayerFs.Cloud.Google;
using DatalayerFs.Serializers;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using GoogleCloudStorageServer;
using Server.Tests.ServerCore;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Storage
{
    // The jettool commands that edit a copy of a repository the started server wrote, or that
    // read what a replication or a Google bucket holds.
    [Collection("Server")]
    public class JetToolTests
    {
        public JetToolTests(StartedServer server)
        {
            mServer = server;
        }

        // The field is set, then set again: the second run reads back the first value. Only the
        // root revision field is what validatecsetrootrevs checks.
        [Theory]
        [InlineData("updatecsetrootrev", false, "Updated changeset 1 root revision from 9999 to 7.", 1)]
        [InlineData("updatechangesetparentid", true,
            "The parent of the changeset with object Id {0} has been changed from 9999 to 7.", 0)]
        public void AChangesetFieldSetByJetToolIsReadBackOnTheNextRun(
            string command, bool bByObjectId, string expected, int missingRootRevisions)
        {
            string copy = CopyRepository(RepositoryWithCheckins(1));
            string file = Path.Combine(copy, "changesets", "changesets.dat");
            // The second row, after the 10-byte header: the checkin's changeset.
            int objectId = BitConverter.ToInt32(File.ReadAllBytes(file), 10 + ChangesetRow.StructSize);
            string key = bByObjectId ? objectId.ToString() : "1";

            JetTool(command, file, key, "9999");
            Assert.Contains("TOTAL changesets with missing root revision: " + missingRootRevisions,
                JetTool("validatecsetrootrevs", copy));
            Assert.Contains(string.Format(expected, objectId), JetTool(command, file, key, "7"));
        }

        // An edit on a copy of a repository with one checkin, then the command that reads the field
        // back. In the arguments, {branch} is /main's id, {root} the checkin's root directory
        // revision, {file} a.txt's revision and {object} the checkin's changeset row id; a path
        // is under the copy.
        [Theory]
        [InlineData("updatebranchhead branches/branches.dat {branch} 99", "validatebranchheads .",
            "Branch {branch} head 99 doesn't exist. The cset 1 is the valid head")]
        [InlineData("updatechildrev . {root} {file} 99", "printdirchildren . {root}", "rev:99         name:a.txt")]
        [InlineData("updatedbversion info.dat 5", "updatedbversion info.dat", "The current DB version is: 5")]
        [InlineData("updatefileversion cset.id 2", "updatefileversion cset.id", "The current version is: 2")]
        [InlineData("editsequence cset.id 77", "listsequences .", "cset.id: 77")]
        [InlineData("updateobjectid cset.id 5 10", "listsequences .", "cset.id: 5")]
        [InlineData("updateseiddata security/seids.dat 1 other", "listseids security/seids.dat", "\tother")]
        [InlineData("updateseidactive security/seids.dat 1 false", "listseids security/seids.dat", "1\tFalse ")]
        [InlineData("updatechangesetid changesets/changesets.dat {object} 9",
            "updatecsetbranch changesets/changesets.dat 9 77", "Changeset branch updated (cs:9, br:77, offset:63")]
        [InlineData("updaterevisionssize revisions/revisions.dat 7", "updaterevisionssize revisions/revisions.dat 8",
            "revision with original size 7 updated to 8")]
        public void AnEditByJetToolIsWhatTheCommandThatReadsTheFieldSees(string edit, string check, string expected)
        {
            RepositoryInfo rep = RepositoryWithCheckins(1);
            string copy = CopyRepository(rep);
            byte[] changesets = File.ReadAllBytes(Path.Combine(copy, "changesets", "changesets.dat"));
            int row = 10 + ChangesetRow.StructSize;
            Func<string, string> fill = text => text
                .Replace("{branch}", mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).BranchId.ToString())
                .Replace("{root}", BitConverter.ToInt32(changesets, row + ChangesetRow.RootRevIdOffset).ToString())
                .Replace("{file}", Revision.LoadRevisions(copy).Single(r => r.Type != 0).Id.ToString())
                .Replace("{object}", BitConverter.ToInt32(changesets, row).ToString());
            Func<string, string[]> args = line => fill(line).Split(' ')
                .Select((a, i) => i != 1 ? a : a == "." ? copy : Path.Combine(copy, a)).ToArray();

            JetTool(args(edit));
            Assert.Contains(fill(expected), JetTool(args(check)));
        }

        // Two branches without changesets, their heads set where no changeset is: neither has a
        // valid head, and both are reported.
        [Fact]
        public void ValidateBranchHeadsGoesOnAfterABranchWithoutAValidHead()
        {
            RepositoryInfo rep = RepositoryWithCheckins(1);
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            long main = branches.GetMainBranch(rep.Id).BranchId;
            long[] tasks = new[] { "task1", "task2" }.Select(name => branches.CreateBranch(
                new BranchInfo(name) { RepId = rep.Id, ParentBranch = main, Changeset = 1 }).BranchId).ToArray();
            string copy = CopyRepository(rep);
            foreach (long task in tasks)
                JetTool("updatebranchhead", Path.Combine(copy, "branches", "branches.dat"), task.ToString(), "99");

            string output = JetTool("validatebranchheads", copy);
            foreach (long task in tasks)
                Assert.Contains("Branch " + task + " head 99 doesn't exist. No valid head has been found", output);
        }

        // The first row is marked deleted (its id, the row's first four bytes, set to -1): no row
        // comes before it.
        [Theory]
        [InlineData("changesets/changesets.dat", "lookfordeletedcsets",
            "Deleted changeset at 10 (previous objid:none, csetId:none)")]
        [InlineData("revisions/revisions.dat", "lookfordeletedrevs", "Deleted revision at 10 (previous revid:-1)")]
        public void ADeletedFirstRowIsListedWithoutAPreviousRow(string file, string command, string expected)
        {
            string copy = CopyRepository(RepositoryWithCheckins(1));
            JetTool("updateobjectid", Path.Combine(copy, file), "-1", "10");
            Assert.Contains(expected, JetTool(command, copy));
        }

        // The directory revision is looked up in the tree index first.
        [Fact]
        public void PrintDirChildrenReportsADirectoryRevisionThatTheTreeIndexLacks()
        {
            Assert.Contains("Dir 999999 offset -1 is not valid",
                JetTool("printdirchildren", CopyRepository(RepositoryWithCheckins(1)), "999999"));
        }

        // A repository, or the storage with the repositories' own seids file.
        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 2)]
        public void DuplicatedSeidsLooksInTheSeidsFilesOfWhatItIsGiven(bool bStorage, int files)
        {
            string copy = CopyRepository(RepositoryWithCheckins(0));
            if (bStorage)
                File.Copy(Path.Combine(mServer.Dir, "jet", "repositories", "seids.dat"),
                    Path.Combine(Directory.CreateDirectory(Path.Combine(copy, "..", "repositories")).FullName, "seids.dat"));

            string output = JetTool("duplicatedseids", bStorage ? Path.GetDirectoryName(copy) : copy);
            Assert.Equal(files, output.Split("No duplicated found").Length - 1);
            Assert.Contains(Path.Combine(copy, "security", "seids.dat"), output);
        }

        // The first label's name offset is moved off the start of its name (its low four bytes,
        // at 36 in the row): the row is reported until it is deleted.
        [Fact]
        public void AWrongLabelIsReportedUntilJetToolDeletesItsRow()
        {
            RepositoryInfo rep = RepositoryWithCheckins(1);
            IMarkerHandler markers = mServer.Remote<IMarkerHandler>();
            markers.CreateMarker(rep.Id, new MarkerInfo { RepId = rep.Id, Name = "BL001", Changeset = 0 });
            markers.CreateMarker(rep.Id, new MarkerInfo { RepId = rep.Id, Name = "BL002", Changeset = 1 });
            string copy = CopyRepository(rep);
            string labels = Path.Combine(copy, "labels", "labels.dat");

            Assert.DoesNotContain("Wrong label", JetTool("validatelabelnames", copy));
            JetTool("updateobjectid", labels, "11", (10 + 36).ToString());
            string wrong = JetTool("validatelabelnames", copy);
            Assert.Contains("[Label offset:10] Wrong label. Missing name with offset 11.", wrong);
            Assert.DoesNotContain("[Label offset:58]", wrong);

            Assert.Contains("Invalid label offset 11.", JetTool("rmlabelrow", labels, "11"));
            Assert.Contains("entry at 10", JetTool("rmlabelrow", labels, "10"));
            Assert.DoesNotContain("Wrong label", JetTool("validatelabelnames", copy));
        }

        // The repositories of the organizations file (an empty one: the storage's own) in a copy
        // of the repositories list with one repository's folder. The label makes the labels file,
        // which the server's own queries may otherwise create or not.
        [Theory]
        [InlineData("types", "0,{0},VCS,Available\n")]
        [InlineData("usage", "0,{0},VCS,Available,2,1,1,1,-1\n")]
        public void RepositoriesStatsListsTheRepositoriesOfEachOrganization(string kind, string expected)
        {
            RepositoryInfo rep = RepositoryWithCheckins(1);
            mServer.Remote<IMarkerHandler>().CreateMarker(rep.Id, new MarkerInfo { RepId = rep.Id, Name = "BL001", Changeset = 1 });
            string storage = Path.GetDirectoryName(CopyRepository(rep));
            string list = Path.Combine(mServer.Dir, "jet", "repositories");
            Directory.CreateDirectory(Path.Combine(storage, "repositories"));
            foreach (string file in Directory.GetFiles(list))
                File.Copy(file, Path.Combine(storage, "repositories", Path.GetFileName(file)));
            string organizations = Path.Combine(storage, "organizations.conf");
            File.WriteAllText(organizations, string.Empty);

            string output = JetTool("repositoriesstats", kind, storage, organizations);
            Assert.Contains(string.Format(expected, rep.Id.Id), output);
        }

        // Each object's data, from the blobs its index entries point at.
        [Fact]
        public void ExtractBlobsWritesEachObjectsDataToItsOwnFile()
        {
            string copy = CopyRepository(RepositoryWithCheckins(2));
            string destination = Directory.CreateDirectory(Path.Combine(copy, "..", "extracted")).FullName;
            List<RevisionRow> files = Revision.LoadRevisions(copy).Where(r => r.Type != 0).OrderBy(r => r.Id).ToList();

            JetTool("extractblobs", copy, destination);

            Assert.Equal("v0\n", File.ReadAllText(Path.Combine(destination, "blob" + files[0].Id)));
            Assert.Equal("v1\n", File.ReadAllText(Path.Combine(destination, "blob" + files[1].Id)));
        }

        // A permission denied on the repository's main branch.
        [Fact]
        public void PrintAclEntriesListsTheEntriesOfTheRepositoryObjects()
        {
            RepositoryInfo rep = RepositoryWithCheckins(0);
            mServer.Remote<ISecurityHandler>().SetPermissions(mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id),
                new SEID(Environment.UserName, false), Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS,
                Permissions.ci, Permissions.NO_PERMISSIONS);

            string output = JetTool("printaclentries", CopyRepository(rep));
            Assert.Contains(Environment.UserName, output);
            Assert.DoesNotContain("MISSING ACL", output);
        }

        // On a copy of the storage's repositories info file.
        [Fact]
        public void TheServerOwnerSetByJetToolIsReadBackOnTheNextRun()
        {
            string copy = Path.Combine(mServer.Dir, "info-" + Guid.NewGuid().ToString("N") + ".dat");
            File.Copy(Path.Combine(mServer.Dir, "jet", "repositories", "info.dat"), copy);

            JetTool("updateserverowner", copy, "41");
            Assert.Contains("Update repositories owner id from 41 to 42", JetTool("updateserverowner", copy, "42"));
        }

        // Each checkin appends two blobs, the file's data and the comment: the entry at 52 is the
        // second file revision's. Between the entries at 31 and 73 it is found again in blobs.dat.
        [Fact]
        public void ABlobIndexEntryRemovedByJetToolIsRestoredFromTheBlobData()
        {
            string copy = CopyRepository(RepositoryWithCheckins(3));

            Assert.Contains("Deleted index entry at 52",
                JetTool("rmblobindexentry", Path.Combine(copy, "blobs", "blobs.idx"), "52"));
            Assert.Contains("Total: 1 revs without data (of 3 file revs)", JetTool("dataintegrity", copy));

            Assert.Contains("Restored the blob index for 1 of 1 revisions",
                JetTool("restoreblobindexentries", copy, "31", "73", "0", "100"));
            Assert.Contains("Total: 0 revs without data (of 3 file revs)", JetTool("dataintegrity", copy));
        }

        // The first entry's object id is set past the repository's object ids.
        [Fact]
        public void AWrongBlobIndexEntryIsFoundAndDeletedByJetTool()
        {
            string copy = CopyRepository(RepositoryWithCheckins(1));
            JetTool("updateobjectid", Path.Combine(copy, "blobs", "blobs.idx"), "999999", "10");

            string output = JetTool("rmwrongblobindexentries", copy);
            Assert.Contains("Wrong index entry at 10 - Id:999999", output);
            Assert.Contains("Deleted index entry at 10", output);
            Assert.Contains("Total: 1 revs without data (of 1 file revs)", JetTool("dataintegrity", copy));
            Assert.Contains(": 0 entries of 1", JetTool("blobindexintegrity", copy));
        }

        // A fetch into another repository of the server writes the source it came from.
        [Fact]
        public void JetToolReadsAndRewritesTheReplicationSourcesThatAFetchWrote()
        {
            RepositoryInfo src = RepositoryWithCheckins(1);
            RepositoryInfo dst = NewRepository("dst");
            IReplicationHandler replication = mServer.Remote<IReplicationHandler>();
            Guid tr = replication.StartFetch(src, mServer.Remote<IBranchHandler>().GetMainBranch(src.Id),
                dst.Id, new Credentials(new SEID(Environment.UserName, false), SEIDWorkingMode.NameWorkingMode),
                false, EnumReplicationSEIDTranslationMode.estmCopy, null);
            Assert.True(Poll(() => replication.GetStatus(tr).Status == EnumReplicationStatus.OperationFinished));

            string file = Path.Combine(CopyRepository(dst), "replica", "replicationsources.dat");
            string read = JetTool("replicationsources", "read", file);
            Assert.Contains(" " + src.Name + "@", read);
            string server = read.Trim().Split('@')[1];

            Assert.Contains("The server 'other:1' was not found",
                JetTool("replicationsources", "replaceserver", file, "other:1", "moved:2"));
            Assert.Contains("Updated the server '" + server + "' by 'moved:2'",
                JetTool("replicationsources", "replaceserver", file, server, "moved:2"));
            Assert.Contains(" " + src.Name + "@moved:2", JetTool("replicationsources", "read", file + ".new"));
        }

        // The bucket holds the first file revision's data, two bytes longer than the revision,
        // and not the second's; jet.conf's cloudbaseuri points the commands at the stand-in.
        [Theory]
        [InlineData("clouddataintegrity", "Total: 1 revs without data (of 2 file revs)")]
        [InlineData("cloudsmallfilessizeintegrity", "(Revision size: 3 bytes, Blob data size: 5 bytes)")]
        public void JetToolChecksTheRevisionDataInTheGoogleBucketOfJetConf(string command, string expected)
        {
            RepositoryInfo rep = RepositoryWithCheckins(2);
            string copy = CopyRepository(rep);
            List<RevisionRow> files = Revision.LoadRevisions(copy).Where(r => r.Type != 0).OrderBy(r => r.Id).ToList();

            using (var google = new GoogleCloudStorageStandIn("jetbucket"))
            {
                string keyFile = Path.Combine(mServer.Dir, "google-key-" + Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(keyFile, google.ServiceAccountKeyJson());
                using (StorageClient client = GoogleConstants.BuildStorageClient(
                    GoogleCredential.FromFile(keyFile), google.BaseUrl + "/"))
                {
                    client.UploadObject("jetbucket", GoogleBlobKey.GetFullKey(null, 5, rep.Id, files[0].Id, 0),
                        null, new MemoryStream(Encoding.UTF8.GetBytes("v0\n++")));
                }

                string confPath = ServerConf.Get().GetFsConfFilePath();
                string original = File.ReadAllText(confPath);
                try
                {
                    File.WriteAllText(confPath, original + "cloudbaseuri=" + google.BaseUrl + "/\n");
                    string output = JetTool(command, copy, "5", "google", "--bucket=jetbucket", "--keyfile=" + keyFile);
                    Assert.Contains(expected, output);
                    Assert.DoesNotContain("revision id: " + files[0].Id + " ", output);
                }
                finally
                {
                    File.WriteAllText(confPath, original);
                }
            }
        }

        static string JetTool(params string[] args)
        {
            int exitCode = SubcommandTests.Run(string.Empty, out string output, new[] { "jettool" }.Concat(args).ToArray());
            Assert.True(exitCode == 0, exitCode + ": " + output);
            return output;
        }

        static bool Poll(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                System.Threading.Thread.Sleep(100);
            return condition();
        }

        // The server's files are copied while it runs: the tools edit the copy.
        string CopyRepository(RepositoryInfo rep)
        {
            string source = Path.Combine(mServer.Dir, "jet", "rep_" + rep.Id.Id);
            string destination = Path.Combine(mServer.Dir, "copies-" + Guid.NewGuid().ToString("N"), "rep_" + rep.Id.Id);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(source, destination)));
                File.Copy(file, file.Replace(source, destination));
            }
            return destination;
        }

        // a.txt checked in with "v0\n", "v1\n"... on /main.
        RepositoryInfo RepositoryWithCheckins(int count)
        {
            RepositoryInfo rep = NewRepository("jettool");
            long branch = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).BranchId;
            HandlerTests core = new HandlerTests(mServer);
            long changeset = 0;
            for (int i = 0; i < count; i++)
                changeset = core.CheckIn(rep, branch, changeset, "a.txt", "v" + i + "\n");
            return rep;
        }

        RepositoryInfo NewRepository(string prefix)
        {
            return mServer.Remote<IRepositoryHandler>().CreateRepository(
                prefix + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
        }

        readonly StartedServer mServer;
    }
}
